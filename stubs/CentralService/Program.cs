// A stand-in for the game's central service (server registration, heartbeats, player accounts,
// cosmetics and the plugin market), NOT the real one: it answers those calls from a small data folder
// and its own memory, for local runs and tests. As a billing stand-in it sells nothing: a paid
// plugin's file is refused (403) unless a test marked it bought with POST /stub/bought.
//
//   dotnet run -- --data DIR --urls http://localhost:5090
//
// The data folder (default ./central-data):
//   accounts.json  [{ "id", "name", "password", "token", "avatar": { "skin", "color" },
//                     "cosmetics": [{ "id", "name", "slot" }] }]
//   market.json    [{ "id", "name", "version", "author", "price" (cents), "currency", "summary", "url", "file" }]
//   market/        the plugins' .dll files, named by "file"
//   servers.json   the servers it registered: [{ "key", "id", "name", "owner", "blocked", "reason" }]
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5090");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
var app = builder.Build();

var dir = Path.GetFullPath(builder.Configuration["data"] ?? "central-data");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var gate = new object();
var servers = Load<List<Server>>("servers.json") ?? [];
var bought = new HashSet<(string Key, string Id)>();
var downloads = new Dictionary<string, int>();
app.Logger.LogInformation("Central service stand-in, data in {Dir}", dir);

// Only this machine may ask.
app.Use((ctx, next) => ctx.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
    ? next(ctx) : Results.StatusCode(403).ExecuteAsync(ctx));

app.MapPost("/api/server/register", (RegisterAsk ask) =>
{
    var who = Accounts().FirstOrDefault(a => a.Password != null && a.Password == ask.Password
        && (a.Id == ask.User || a.Name.Equals(ask.User ?? "", StringComparison.OrdinalIgnoreCase)));
    if (who == null) return Results.Json(new { error = "Wrong user name or password." }, statusCode: 401);
    var name = (ask.Name ?? "").Trim();
    if (name.Length == 0) return Results.Json(new { error = "The server needs a name." }, statusCode: 400);
    var s = new Server("sk_" + RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 32),
        "srv_" + RandomNumberGenerator.GetHexString(8, true), name, who.Name, false, null);
    lock (gate)
    {
        servers.Add(s);
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(dir).FullName, "servers.json"), JsonSerializer.Serialize(servers, json));
    }
    return Results.Json(new { key = s.Key, id = s.Id, name = s.Name, owner = s.Owner });
});

app.MapPost("/api/server/beat", (HttpContext ctx) => ServerOf(ctx) is { } s
    ? Results.Json(new { id = s.Id, name = s.Name, blocked = s.Blocked, reason = s.Reason })
    : Refused());

app.MapGet("/api/server/account", (HttpContext ctx, string? token) =>
{
    if (ServerOf(ctx) == null) return Refused();
    var a = Accounts().FirstOrDefault(a => a.Token != null && a.Token == token);
    return a == null ? Results.Json(new { error = "That account is not known." }, statusCode: 404)
        : Results.Json(new { id = a.Id, name = a.Name, avatar = a.Avatar });
});

app.MapGet("/api/server/cosmetics", (HttpContext ctx, string? account) => ServerOf(ctx) == null ? Refused()
    : Results.Json(Accounts().FirstOrDefault(a => a.Id == account)?.Cosmetics ?? []));

app.MapGet("/api/market/plugins", (string? words, string? q, int? page, string? sort) =>
{
    var ws = (words ?? q ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var found = Catalog().Where(p => ws.All(w => p.Id.Contains(w, StringComparison.OrdinalIgnoreCase)
        || p.Name.Contains(w, StringComparison.OrdinalIgnoreCase) || (p.Summary ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
        .Select(Info).ToList();
    // "new" puts the catalogue's last entries first; "top" the most downloaded.
    if (sort == "new") found.Reverse();
    if (sort == "top") found = found.OrderByDescending(p => p.Downloads).ToList();
    return Results.Json(new { items = found.Skip((Math.Max(1, page ?? 1) - 1) * 20).Take(20), total = found.Count });
});

app.MapGet("/api/market/plugins/{id}", (string id) => Catalog().FirstOrDefault(p => p.Id == id) is { } p
    ? Results.Json(Info(p)) : Results.Json(new { error = "There is no plugin called " + id + "." }, statusCode: 404));

app.MapGet("/api/server/market/{id}/file", (HttpContext ctx, string id) =>
{
    if (ServerOf(ctx) is not { } s) return Refused();
    var p = Catalog().FirstOrDefault(p => p.Id == id);
    var path = p == null ? null : Path.Combine(dir, "market", Path.GetFileName(p.File));
    if (p == null || !File.Exists(path)) return Results.Json(new { error = "There is no plugin called " + id + "." }, statusCode: 404);
    lock (gate)
    {
        if (p.Price > 0 && !bought.Contains((s.Key, p.Id)))
            return Results.Json(new { error = p.Name + " is a paid plugin that this server's owner has not bought." }, statusCode: 403);
        downloads[p.Id] = downloads.GetValueOrDefault(p.Id) + 1;
    }
    var body = File.ReadAllBytes(path);
    ctx.Response.Headers["X-Plugin-Version"] = p.Version;
    ctx.Response.Headers["X-Plugin-Sha256"] = Convert.ToHexStringLower(SHA256.HashData(body));
    ctx.Response.Headers["X-Plugin-File"] = Path.GetFileName(p.File);
    return Results.Bytes(body, "application/octet-stream");
});

// For tests only: marks a paid plugin as bought for one server key.
app.MapPost("/stub/bought", (string? id, string? key) =>
{
    lock (gate)
    {
        if (!servers.Any(s => s.Key == key) || !Catalog().Any(p => p.Id == id))
            return Results.Json(new { error = "Unknown server key or plugin." }, statusCode: 404);
        bought.Add((key!, id!));
    }
    return Results.Json(new { ok = true });
});

app.Run();

T? Load<T>(string name)
{
    var path = Path.Combine(dir, name);
    return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) : default;
}

// Read on every call, so a test may change them while this runs.
List<Account> Accounts() => Load<List<Account>>("accounts.json") ?? [];
List<Plugin> Catalog() => Load<List<Plugin>>("market.json") ?? [];

Server? ServerOf(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
    lock (gate) return servers.FirstOrDefault(s => s.Key == key);
}

IResult Refused() => Results.Json(new { error = "This server key is not known here." }, statusCode: 401);

MarketInfo Info(Plugin p)
{
    var path = Path.Combine(dir, "market", Path.GetFileName(p.File));
    int n;
    lock (gate) n = downloads.GetValueOrDefault(p.Id);
    return new MarketInfo(p.Id, p.Name, p.Version, p.Author, p.Price, p.Currency, n, p.Summary, p.Url,
        File.Exists(path) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))) : null);
}

record RegisterAsk(string? Name, string? User, string? Password);
record Server(string Key, string Id, string Name, string Owner, bool Blocked, string? Reason);
record Avatar(string? Skin, uint Color);
record Cosmetic(string Id, string Name, string? Slot);
record Account(string Id, string Name, string? Password, string? Token, Avatar? Avatar, List<Cosmetic>? Cosmetics);
record Plugin(string Id, string Name, string Version, string Author, int Price, string? Currency, string? Summary, string? Url, string File);
record MarketInfo(string Id, string Name, string Version, string Author, int Price, string? Currency, int Downloads, string? Summary, string? Url, string? Sha256);
