// Stands in for the account service's mod catalogs (/api/launcher/mods/): at start it reads each
// profile's mods from data/mods/<profile>/<mod-id>/ (mod.json plus the files under their game
// paths) and serves a catalog signed with the development key of that profile's channel, and the
// files by their SHA-256.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fenvator.StandIn;

internal sealed record ModFile(string Path, string Sha256, long Bytes);
internal sealed record ModEntry(string Id, string Name, string? Description, bool Required, ModFile[] Files);
internal sealed record ModInfo(string Name, string? Description, bool Required);

public sealed class ModCatalogs
{
    private readonly Dictionary<string, string> signingKeys;
    private readonly Dictionary<string, ModEntry[]> mods = [];
    private readonly Dictionary<(string Profile, string Sha256), string> assets = [];
    private readonly ConcurrentDictionary<string, long> revisions = new();
    private readonly long published = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal ModCatalogs(string dataFolder, Dictionary<string, string> signingKeys)
    {
        this.signingKeys = signingKeys;
        foreach (var profile in AccountService.ProfileKeys)
        {
            var folder = Path.Combine(dataFolder, "mods", profile);
            if (!Directory.Exists(folder)) continue;
            mods[profile] = [.. Directory.GetDirectories(folder).Order(StringComparer.Ordinal).Select(modFolder =>
            {
                var info = JsonSerializer.Deserialize<ModInfo>(
                    File.ReadAllText(Path.Combine(modFolder, "mod.json")), AccountService.Json)!;
                var files = Directory.GetFiles(modFolder, "*", SearchOption.AllDirectories)
                    .Where(file => Path.GetFileName(file) != "mod.json").Order(StringComparer.Ordinal)
                    .Select(file =>
                    {
                        var bytes = File.ReadAllBytes(file);
                        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
                        assets[(profile, sha256)] = file;
                        return new ModFile(Path.GetRelativePath(modFolder, file).Replace('\\', '/'), sha256, bytes.Length);
                    });
                return new ModEntry(Path.GetFileName(modFolder), info.Name, info.Description, info.Required, [.. files]);
            })];
            // Each start publishes a newer revision, as the service does when its mods change.
            revisions[profile] = published;
        }
    }

    /// <summary>Test control: the revision the profile's catalog carries.</summary>
    public long Revision(string profile) => revisions[profile];
    public void SetRevision(string profile, long revision) => revisions[profile] = revision;
    /// <summary>Test control: sign catalogs with the other channel's development key.</summary>
    public bool SignWithOtherKey { get; set; }
    /// <summary>Test control: serve every asset with its first byte changed (same size).</summary>
    public bool TamperAssets { get; set; }
    /// <summary>Test control: answer the catalog with 503.</summary>
    public bool FailCatalog { get; set; }

    internal void Map(WebApplication app, AccountService accounts)
    {
        app.MapGet("/api/launcher/mods/catalog", (HttpContext context, string profile) =>
        {
            if (accounts.Caller(context) is not { } caller) return Results.Unauthorized();
            if (FailCatalog) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            if (!AccountService.Profiles(caller).Contains(profile)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!mods.TryGetValue(profile, out var entries)) return Results.NotFound();
            var revision = revisions[profile];
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Protocol = 1, Kind = "fenvator.mods.v1", Profile = profile, Revision = revision,
                Version = DateTimeOffset.FromUnixTimeSeconds(revision).ToString("yyyy.MM.dd.HHmmss"),
                Published = published, Expires = published + (long)TimeSpan.FromDays(7).TotalSeconds,
                Mods = entries
            }, AccountService.Json);
            var channel = SignWithOtherKey ? (profile == "live" ? "test" : "live") : profile;
            return Results.Json(new { Payload = Convert.ToBase64String(payload), Signature = Sign(signingKeys[channel], payload) },
                AccountService.Json);
        });
        app.MapGet("/api/launcher/mods/assets/{sha256}", (HttpContext context, string sha256, string profile) =>
        {
            if (accounts.Caller(context) is null) return Results.Unauthorized();
            if (!assets.TryGetValue((profile, sha256), out var file)) return Results.NotFound();
            var bytes = File.ReadAllBytes(file);
            if (TamperAssets) bytes[0] ^= 0xFF;
            return Results.Bytes(bytes, "application/octet-stream");
        });
    }

    internal static string Sign(string privateKeyPem, byte[] payload)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        return Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }
}
