/*
 * Fetches a signed mod catalog for the Live or Test profile, checks its ECDSA signature and
 * contents, and caches it on disk. It also keeps mod assets in a cache whose file names are their
 * SHA-256 digests. LoadAsync gets the envelope from the session and, on network or server failure,
 * falls back to the cached copy; it refuses any catalog whose revision is older than, or conflicts
 * with, the cached one. Verify is the single gate for both fresh and cached envelopes.
 * PrepareAsync takes a verified catalog's files, rehashes cached assets and downloads the rest
 * through staged files. Folders and final paths pass RequireOrdinaryPath first.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ServerProfile = LauncherUi.ServerProfile;

namespace Fenvator.Launcher;

/// <summary>Signed, server-mandated player mod catalog and verified asset cache.</summary>
internal static class LauncherMods
{
    /// <summary>
    /// Caps the base64 payload length in Verify and the cached file size in ReadCached.
    /// </summary>
    private const int MaximumCatalogBytes = 64 * 1024;
    private const long MaximumAssetBytes = 1024L * 1024 * 1024;
    private const string CatalogName = "catalog.json";
    /// <summary>
    /// A lowercase letter or digit first, then up to 47 lowercase letters, digits or hyphens, so at
    /// most 48 characters.
    /// </summary>
    private static readonly Regex IdPattern = new("\\A[a-z0-9][a-z0-9-]{0,47}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// One path segment of up to 60 characters with an optional dot and 1–6 alphanumeric suffix:
    /// "car.dff" matches, "a.b.c" does not.
    /// </summary>
    private static readonly Regex SegmentPattern = new("\\A[a-z0-9][a-z0-9_-]{0,59}(?:\\.[a-z0-9]{1,6})?\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// AllowedDestination tests this against the text before the first dot, so "con.wav" is
    /// rejected.
    /// </summary>
    private static readonly Regex ReservedName = new("\\A(?:con|prn|aux|nul|com[1-9]|lpt[1-9])\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: 1536 bytes gives "1.5 KiB" and 3145728 gives "3 MiB".
    /// </summary>
    internal static string DescribeSize(long bytes) => bytes < 1048576 ? $"{bytes / 1024d:0.#} KiB" : $"{bytes / 1048576d:0.#} MiB";

    /// <summary>
    /// Returns null only when the session yields no envelope and nothing is cached.
    /// </summary>
    internal static async Task<LauncherModCatalog?> LoadAsync(LauncherAccountClient.Session session, ServerProfile profile, string storage, CancellationToken token)
    {
        var folder = ProfileFolder(storage, profile);
        ReleaseEnvelope envelope;
        try
        {
            envelope = await session.GetModCatalogAsync(profile, token).ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is not { } status || (int)status >= 500)
        {
            // Only failures with no status code, or 5xx responses, fall back to the cache; 4xx
            // errors propagate. If the cache is missing or expired, the original exception is
            // rethrown. ReadCached re-verifies the cache, so a tampered file throws its own error.
            var cache = ReadCached(folder, profile);
            if (cache is null || IsExpired(cache.Value.Catalog)) throw;
            return cache.Value.Catalog;
        }
        // With no envelope, an unexpired cached catalog is used; an expired one is an error rather
        // than a silent null.
        if (envelope is null)
        {
            var missing = ReadCached(folder, profile);
            if (missing is null) return null;
            if (IsExpired(missing.Value.Catalog)) throw new InvalidDataException("The cached mod catalog expired.");
            return missing.Value.Catalog;
        }

        // Verification comes before any write, so an invalid server catalog never replaces the
        // cache.
        var fresh = Verify(envelope, profile, DateTimeOffset.UtcNow);
        RequireOrdinaryPath(folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "catalog.lock");
        RequireOrdinaryPath(path);
        // The exclusive lock is held until the method returns, so concurrent callers on the same
        // profile cannot interleave the compare and the write.
        using var guard = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        (ReleaseEnvelope Envelope, LauncherModCatalog Catalog)? prior;
        // An unreadable or unverifiable cache counts as absent so a valid fresh catalog can
        // replace it; other I/O errors, such as a reparse point, still propagate.
        try { prior = ReadCached(folder, profile); } catch (Exception exception) when (exception is InvalidDataException or JsonException or CryptographicException or FormatException) { prior = null; }
        // Rollback guard. With cached revision 7, a fresh revision 6 throws, as does a fresh 7
        // with a different payload; a fresh 8 is accepted.
        if (prior is { } old && (fresh.Revision < old.Catalog.Revision || fresh.Revision == old.Catalog.Revision && envelope.Payload != old.Envelope.Payload))
            throw new InvalidDataException("The server sent an older or conflicting mod catalog.");
        // Writes when the payload differs, including when there was no cache.
        if (prior?.Envelope.Payload != envelope.Payload) WriteCatalog(folder, envelope);
        return fresh;
    }


    internal static LauncherModCatalog Verify(ReleaseEnvelope envelope, ServerProfile profile, DateTimeOffset now)
    {
        // Size checks run before base64 decoding, so oversized input is never decoded.
        if ((profile != ServerProfile.Live && profile != ServerProfile.Test)
            || string.IsNullOrEmpty(envelope.Payload) || envelope.Payload.Length > MaximumCatalogBytes
            || string.IsNullOrEmpty(envelope.Signature) || envelope.Signature.Length > 256) throw new InvalidDataException("Invalid signed mod catalog.");
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(LauncherRelease.ReadVerificationKey(profile.Name));
        // The signature covers the decoded payload bytes, using SHA-256 and DER encoding.
        if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("The FENVATOR mod catalog signature did not match.");

        var catalog = JsonSerializer.Deserialize(payload, LauncherModsJson.Default.LauncherModCatalog) ?? throw new InvalidDataException("The mod catalog is empty.");
        // Published must lie after a fixed lower bound and at most 300 seconds ahead of now, to
        // allow for clock skew. The validity window is capped at 31 days: Expires = Published +
        // 2678400 passes, one second more fails.
        if (catalog.Protocol != 1 || catalog.Kind != "fenvator.mods.v1" || catalog.Profile != profile.Key || catalog.Revision <= 0 || !IsText(catalog.Version, 40)
            || catalog.Published < 1546300800 || catalog.Published > now.ToUnixTimeSeconds() + 300 || catalog.Expires <= catalog.Published
            || catalog.Expires - catalog.Published > TimeSpan.FromDays(31).TotalSeconds || catalog.Mods is null || catalog.Mods.Length > 48)
            throw new InvalidDataException("Invalid FENVATOR mod catalog contents.");

        // Ids must be unique case-sensitively and paths case-insensitively across all mods, so two
        // entries cannot target one destination differing only in case. The digests map holds one
        // byte count per hash.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var digests = new Dictionary<string, long>(StringComparer.Ordinal);
        long totalBytes = 0;
        foreach (var mod in catalog.Mods)
        {
            if (mod?.Id is not { Length: <= 48 } || !IdPattern.IsMatch(mod.Id) || !ids.Add(mod.Id) || !IsText(mod.Name, 80)
                || mod.Description is not null && !IsText(mod.Description, 240) || mod.Files is not { Length: > 0 and <= 128 })
                throw new InvalidDataException("Invalid mod catalog entry.");
            foreach (var file in mod.Files)
            {
                // paths.Count caps files across the whole catalog at 512. A digest may appear at
                // several paths only if each declares the same size.
                if (file is null || !AllowedDestination(file.Path) || !paths.Add(file.Path) || paths.Count > 512
                    || file.Sha256 is not { Length: 64 } hash || !hash.All(char.IsAsciiHexDigitLower) || file.Bytes is <= 0 or > MaximumAssetBytes
                    || digests.TryGetValue(hash, out long declared) && declared != file.Bytes)
                    throw new InvalidDataException("Invalid or conflicting mod destination.");
                digests[hash] = file.Bytes;
                totalBytes += file.Bytes;
                // The 2 GiB cap sums declared sizes, and a shared digest is counted each time it
                // appears.
                if (totalBytes > 2L * 1024 * 1024 * 1024) throw new InvalidDataException("The mod catalog is too large.");
            }
        }
        return catalog;
    }

    /// <summary>
    /// Returns one VerifiedModFile per input, in input order, each pointing at the cache file named
    /// by its digest.
    /// </summary>
    internal static async Task<VerifiedModFile[]> PrepareAsync(LauncherAccountClient.Session session, ServerProfile profile, string storage,
        LauncherModFile[] files, IProgress<string> progress, CancellationToken token)
    {
        if (files.Length == 0) return [];
        var folder = Path.Combine(ProfileFolder(storage, profile), "assets");
        RequireOrdinaryPath(folder);
        Directory.CreateDirectory(folder);
        var verified = new List<VerifiedModFile>(files.Length);
        var waiting = new List<LauncherModFile>();
        int current = 0;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var cached = Path.Combine(folder, file.Sha256);
            RequireOrdinaryPath(cached);
            progress.Report($"Checking FENVATOR files · {++current} of {files.Length}");
            // Every file is added to verified, even one still missing; a failed download throws,
            // so the result is only returned once all files are present.
            if (!await MatchesAsync(cached, file, token).ConfigureAwait(false)) waiting.Add(file);
            verified.Add(new(file, cached));
        }
        // Several destinations can share one digest, so each content is downloaded once, and the
        // reported size counts unique downloads.
        var downloads = waiting.DistinctBy(file => file.Sha256).ToArray();
        string size = DescribeSize(downloads.Sum(static file => file.Bytes));
        for (int index = 0; index < downloads.Length; index++)
        {
            var file = downloads[index];
            var cached = Path.Combine(folder, file.Sha256);
            token.ThrowIfCancellationRequested();
            progress.Report($"Downloading FENVATOR files · {index + 1} of {downloads.Length} · {size} total");
            // The random staging name sits in the same folder, so the later move stays on one
            // volume; CreateNew refuses to reuse an existing name.
            var staged = Path.Combine(folder, $".download-{Guid.NewGuid():N}");
            try
            {
                using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    await session.CopyModAssetAsync(profile, file, output, token).ConfigureAwait(false);
                    // Flushing to disk before hashing makes the check apply to what was written.
                    output.Flush(true);
                }
                // A mismatch throws, and the finally block removes the staged file.
                if (!await MatchesAsync(staged, file, token).ConfigureAwait(false)) throw new InvalidDataException("A FENVATOR mod download did not match its signed SHA-256 digest.");
                RequireOrdinaryPath(cached);
                // Overwriting replaces a stale or corrupt cached copy. After the move, the Delete
                // in the finally block has nothing to remove.
                File.Move(staged, cached, true);
            }
            finally { File.Delete(staged); }
        }
        return [.. verified];
    }

    /// <summary>
    /// Example: "models/cars/car.dff" passes. "audio/x.dff" fails, because audio allows only wav,
    /// ogg and mp3. "models/../x.dff" fails, because ".." does not match SegmentPattern.
    /// </summary>
    internal static bool AllowedDestination(string path)
    {
        if (path is null || path.Length > 170) return false;
        var parts = path.Split('/');
        if (parts.Length is < 2 or > 5 || parts[0] is not ("models" or "audio") || parts.Any(part => !SegmentPattern.IsMatch(part) || ReservedName.IsMatch(part.Split('.')[0]))) return false;
        string extension = Path.GetExtension(parts[^1]);
        return parts[0] == "models" ? extension is ".dff" or ".txd" or ".img" or ".col" or ".ifp" : extension is ".wav" or ".ogg" or ".mp3";
    }

    /// <summary>
    /// Rejects blank values, over-length values and any control character.
    /// </summary>
    private static bool IsText(string value, int limit) => !string.IsNullOrWhiteSpace(value) && value.Length <= limit && !value.Any(char.IsControl);
    /// <summary>
    /// A catalog counts as expired from its Expires second onward.
    /// </summary>
    private static bool IsExpired(LauncherModCatalog catalog) => catalog.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Any profile other than Test maps to the "live" folder.
    /// </summary>
    private static string ProfileFolder(string storage, ServerProfile target) => Path.Combine(storage, "Mods", target == ServerProfile.Test ? "test" : "live");
    /// <summary>
    /// Throws, rather than returning null, when the cache exists but is oversized, empty or fails
    /// verification against the current time.
    /// </summary>
    private static (ReleaseEnvelope Envelope, LauncherModCatalog Catalog)? ReadCached(string folder, ServerProfile profile)
    {
        var path = Path.Combine(folder, CatalogName);
        RequireOrdinaryPath(path);
        if (!File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        if (stream.Length > MaximumCatalogBytes) throw new InvalidDataException("The cached mod catalog is too large.");
        var envelope = JsonSerializer.Deserialize(stream, LauncherModsJson.Default.ReleaseEnvelope) ?? throw new InvalidDataException("The cached mod catalog is empty.");
        return (envelope, Verify(envelope, profile, DateTimeOffset.UtcNow));
    }

    private static void WriteCatalog(string folder, ReleaseEnvelope catalog)
    {
        // Same staging approach as the asset downloads: write a random temp name, flush, move over
        // the target, then delete in finally.
        var staged = Path.Combine(folder, $".catalog-{Guid.NewGuid():N}");
        try
        {
            using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, catalog, LauncherModsJson.Default.ReleaseEnvelope);
                stream.Flush(true);
            }
            File.Move(staged, Path.Combine(folder, CatalogName), true);
        }
        finally { File.Delete(staged); }
    }

    /// <summary>
    /// The length check short-circuits, so a wrong-sized file is never hashed. The uppercase hex is
    /// lowered to match the catalog's lowercase digests.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, LauncherModFile expected, CancellationToken token)
    {
        if (!File.Exists(path)) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        return stream.Length == expected.Bytes && Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false)).ToLowerInvariant() == expected.Sha256;
    }

    /// <summary>
    /// Walks the path and each ancestor up to the root. Missing components are skipped, so folders
    /// not yet created pass, while any reparse point found throws an IOException.
    /// </summary>
    internal static void RequireOrdinaryPath(string path)
    {
        for (string? item = path; item is not null; item = Path.GetDirectoryName(item))
        {
            try
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("FENVATOR mods require ordinary local files and folders.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
