using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Game.Shared;

namespace Game.Server;

/// <summary>
/// The console in a browser, at /console: the login from console.json, the live log, and a
/// command line that runs with the console's rights. A signed-in browser holds a token of 64
/// letters and digits and sends it as a bearer token, the shape the TCP gateway passes on.
/// </summary>
public static class WebConsole
{
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private static readonly ConcurrentDictionary<string, bool> Sessions = new();
    /// <summary>Cancelled when everyone is signed out, which ends every open feed.</summary>
    private static CancellationTokenSource _out = new();

    public static void Map(WebApplication app, string home, Func<string, bool> allow, Func<HttpContext, string> source, Action<string, string> command)
    {
        app.MapGet("/console", () => Results.Content(Page, "text/html; charset=utf-8"));
        app.MapPost("/api/console/login", (ConsoleLoginRequest req, HttpContext ctx) =>
        {
            // Every try counts, right or wrong, so a guesser gets the same few a minute as anyone.
            if (!allow(source(ctx))) return Results.StatusCode(429);
            if (ConsoleLogin.Load(home) is not { } account || req.Username != account.User || !Passwords.Verify(req.Password ?? "", account.Hash))
                return Results.Unauthorized();
            var token = RandomNumberGenerator.GetString(Letters, 64);
            Sessions[token] = true;
            return Results.Json(new { token });
        });
        app.MapPost("/api/console/logout", (HttpContext ctx) =>
        {
            Sessions.TryRemove(TokenOf(ctx), out _);
            return Results.NoContent();
        });
        app.MapPost("/api/console/command", (PanelText body, HttpContext ctx) =>
        {
            if (!SignedIn(ctx)) return Results.Unauthorized();
            command(body.Text ?? "", "web");
            return Results.NoContent();
        });
        app.MapGet("/api/console/feed", Feed);
    }

    /// <summary>Ends every session; open pages are asked to sign in again.</summary>
    public static void SignEveryoneOut()
    {
        Sessions.Clear();
        Interlocked.Exchange(ref _out, new CancellationTokenSource()).Cancel();
    }

    /// <summary>Whether the request carries the token of a session that is still open.</summary>
    internal static bool SignedIn(HttpContext ctx) => Sessions.ContainsKey(TokenOf(ctx));

    private static string TokenOf(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
    }

    /// <summary>The log as server-sent events: the kept lines, who is on, the roles and the state,
    /// then each new line, until the page goes or everyone is signed out. Each event is one JSON
    /// string, so lines with breaks in them arrive whole.</summary>
    private static async Task Feed(HttpContext ctx)
    {
        if (!SignedIn(ctx)) { ctx.Response.StatusCode = 401; return; }
        using var gone = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _out.Token);
        var (recent, players, roles, feed) = ConsoleHub.Watch();
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        try
        {
            foreach (var line in recent) await Send(line);
            await Send(ConsoleHub.PlayersMark + string.Join(',', players));
            await Send(ConsoleHub.RolesMark + string.Join(',', roles));
            await Send(ConsoleHub.StateMark + ConsoleHub.State);
            await foreach (var line in feed.Reader.ReadAllAsync(gone.Token)) await Send(line);
        }
        catch (OperationCanceledException) { }
        finally { ConsoleHub.Unwatch(feed); }

        async Task Send(string line)
        {
            await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(line) + "\n\n", gone.Token);
            await ctx.Response.Body.FlushAsync(gone.Token);
        }
    }

    private const string Page = """
<!doctype html>
<html><head><meta charset="utf-8"><title>Server console</title>
<style>
body{font-family:monospace;background:#111;color:#ddd;margin:0;display:flex;flex-direction:column;height:100vh}
form,#bar{padding:6px;background:#222;margin:0}
#log{flex:1;overflow:auto;white-space:pre-wrap;margin:0;padding:8px}
input,button{font:inherit}#cmd{width:80%}
</style></head><body>
<form id="login"><input id="user" placeholder="username" autocomplete="username"> <input id="pass" type="password" placeholder="password" autocomplete="current-password"> <button>Sign in</button> <span id="why"></span></form>
<div id="bar" hidden>World: <b id="state"></b> &nbsp; On: <span id="players"></span> &nbsp; <button id="out">Sign out</button></div>
<pre id="log"></pre>
<form id="run" hidden><input id="cmd" placeholder="command (help lists them)" autocomplete="off"> <button>Run</button></form>
<script>
const $ = id => document.getElementById(id);
let token = sessionStorage.getItem('token');
const auth = () => ({'Authorization': 'Bearer ' + token, 'Content-Type': 'application/json'});
function show(on) { $('login').hidden = on; $('bar').hidden = $('run').hidden = !on; }
function signedOut(why) { token = null; sessionStorage.removeItem('token'); show(false); $('why').textContent = why || ''; }
function add(line) {
  if (line[0] === '\x01') $('players').textContent = line.slice(1).replaceAll(',', ', ') || 'nobody';
  else if (line[0] === '\x03') $('state').textContent = line.slice(1);
  else if (line[0] !== '\x02') {
    const log = $('log'), end = log.scrollTop + log.clientHeight >= log.scrollHeight - 4;
    log.append(line + '\n');
    if (end) log.scrollTop = log.scrollHeight;
  }
}
async function watch() {
  show(true); $('log').textContent = '';
  try {
    const r = await fetch('/api/console/feed', {headers: auth()});
    if (r.status === 401) return signedOut('You have been signed out.');
    const reader = r.body.pipeThrough(new TextDecoderStream()).getReader();
    let rest = '';
    for (;;) {
      const {value, done} = await reader.read();
      if (done) break;
      const parts = (rest + value).split('\n\n'); rest = parts.pop();
      for (const p of parts) if (p.startsWith('data: ')) add(JSON.parse(p.slice(6)));
    }
  } catch (e) {}
  if (token) setTimeout(watch, 2000);
}
$('login').onsubmit = async e => {
  e.preventDefault();
  const r = await fetch('/api/console/login', {method: 'POST', headers: {'Content-Type': 'application/json'},
    body: JSON.stringify({username: $('user').value, password: $('pass').value})});
  if (!r.ok) { $('why').textContent = r.status === 429 ? 'Too many tries: wait a minute.' : 'Wrong username or password.'; return; }
  token = (await r.json()).token; sessionStorage.setItem('token', token); $('pass').value = ''; $('why').textContent = '';
  watch();
};
$('run').onsubmit = async e => {
  e.preventDefault();
  const text = $('cmd').value; $('cmd').value = '';
  if (!text.trim()) return;
  const r = await fetch('/api/console/command', {method: 'POST', headers: auth(), body: JSON.stringify({text})});
  if (r.status === 401) signedOut('You have been signed out.');
};
$('out').onclick = async () => { await fetch('/api/console/logout', {method: 'POST', headers: auth()}); signedOut(); };
if (token) watch(); else show(false);
</script></body></html>
""";
}
