using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Game.Shared;

namespace Game.ServerPanel;

/// <summary>
/// Where the game's Api is reached: the GAME_Api variable, the "Api" value in
/// the appsettings files, a plain api.txt, the value compiled into the
/// Game.Server beside us, and a localhost default last.
/// </summary>
internal static class ApiAddress
{
    /// <param name="serverDir">The folder that holds the game build.</param>
    public static string Find(string serverDir)
    {
        // A variable that Normalize turns into null falls through to the files below.
        var env = Central.Normalize(Environment.GetEnvironmentVariable("GAME_Api"));
        if (env is not null) return env;

        // The Local file is read first, so its Api wins over the one in appsettings.json.
        foreach (var name in new[] { "appsettings.Local.json", "appsettings.json" })
        {
            try
            {
                // A missing file or bad JSON throws, and the catch moves on to the next source.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(serverDir, name)),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // Only a string Api on an object root counts; any other shape is skipped.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("Api", out var api)
                        && api.ValueKind == JsonValueKind.String
                        && Central.Normalize(api.GetString()) is { } from) return from;
            }
            catch { }
        }

        // Then a plain file.
        try
        {
            var file = Path.Combine(serverDir, "api.txt");
            if (File.Exists(file) && Central.Normalize(File.ReadAllText(file)) is { } read) return read;
        }
        catch { }

        // Then the value compiled into the Game.Server beside us, and a default.
        return Central.Normalize(Baked(Path.Combine(serverDir, "Game.Server.dll")))
            ?? Central.Fallback;
    }

    /// <summary>
    /// The "GameApi" assembly metadata value in a dll, read straight out of the
    /// file without loading the assembly.
    /// </summary>
    private static string? Baked(string dll)
    {
        try
        {
            // Sharing read, write and delete lets the dll be read while another process holds it
            // open.
            using var stream = new FileStream(dll, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var pe = new PEReader(stream);
            if (!pe.HasMetadata) return null;
            var md = pe.GetMetadataReader();
            foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = md.GetCustomAttribute(handle);
                // Only constructors referenced from another assembly are considered; a locally
                // defined attribute type is skipped.
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var member = md.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (member.Parent.Kind != HandleKind.TypeReference
                    || md.GetString(md.GetTypeReference((TypeReferenceHandle)member.Parent).Name) != "AssemblyMetadataAttribute")
                    continue;
                var blob = md.GetBlobReader(attribute.Value);
                if (blob.ReadUInt16() != 1) continue; // the blob's prolog, then two serialized strings
                var key = blob.ReadSerializedString();
                var value = blob.ReadSerializedString();
                // The first GameApi entry wins; later ones are never read.
                if (key == "GameApi") return value;
            }
        }
        catch { }
        // Any read or format error lands here, so the caller falls back to the localhost default.
        return null;
    }
}
