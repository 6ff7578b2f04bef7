using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fenvator.Launcher;

/// <summary>
/// Per-user launcher preferences; this type only persists choices made in the launcher.
/// </summary>
internal sealed class LauncherPreferences
{
    public string? GtaFolder { get; set; }
    public string? OpenMpPath { get; set; }
    public string? Nickname { get; set; }
    public string? RememberedForumName { get; set; }
    public bool LightAppearance { get; set; }
    public HashSet<string> LiveOptionalMods { get; set; } = [];
    public HashSet<string> TestOptionalMods { get; set; } = [];

    internal static LauncherPreferences Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // A file containing JSON null yields defaults instead of null.
            return JsonSerializer.Deserialize(stream, PreferencesJsonContext.Default.LauncherPreferences)
                ?? new();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing, locked or malformed settings fall back to defaults; other exceptions still
            // propagate.
            return new();
        }
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, this, PreferencesJsonContext.Default.LauncherPreferences);
                stream.Flush(flushToDisk: true);
            }

            // Same write-then-rename pattern as the session file; the Guid suffix keeps concurrent
            // saves from colliding on CreateNew.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// ??= covers JSON that set a set to null, so callers always get a set that the next Save
    /// persists.
    /// </summary>
    internal HashSet<string> OptionalMods(ServerProfile profile) =>
        profile == ServerProfile.Test
            ? TestOptionalMods ??= []
            : LiveOptionalMods ??= [];
}

/// <summary>
/// Remembered sign-in session, stored encrypted with the current Windows account's DPAPI key.
/// </summary>
internal sealed record LauncherSavedSession(
    string Token,
    long Expires,
    string? RefreshToken = null,
    bool RevocationPending = false)
{
    /// <summary>Constant non-user entropy; the current account supplies the secret boundary.</summary>
    private static readonly byte[] Entropy =
        "FENVATOR Windows launcher remembered session v1"u8.ToArray();

    /// <summary>Load and decrypt the last compatible session written for this Windows account.</summary>
    internal static LauncherSavedSession? Read(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        RejectLink(path);
        using var file = File.OpenRead(path);
        // The size is checked before allocating; an empty file or one over 8192 bytes is treated
        // as corrupt.
        if (file.Length <= 0 || file.Length > 8192)
        {
            throw new InvalidDataException("Invalid remembered launcher session.");
        }

        var encrypted = new byte[file.Length];
        file.ReadExactly(encrypted);
        // Data encrypted under another account throws CryptographicException here rather than
        // returning a session.
        var clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize(
                clear,
                PreferencesJsonContext.Default.LauncherSavedSession);
        }
        finally
        {
            // The plaintext holding the token is wiped even when parsing throws.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>Write the session as current-user encrypted opaque bytes.</summary>
    internal void Save(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        RejectLink(directory);
        Directory.CreateDirectory(directory);
        RejectLink(path);
        var clear = JsonSerializer.SerializeToUtf8Bytes(
            this,
            PreferencesJsonContext.Default.LauncherSavedSession);
        byte[] encrypted;
        try
        {
            // No DataProtectionScope.LocalMachine: every local account has its
            // own DPAPI secret and can neither read nor spend this one.
            encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }

        // The temporary file sits in the target directory so the move stays on one volume.
        var temporaryPath = Path.Combine(
            directory,
            $".session-{Guid.NewGuid():N}");
        try
        {
            using (var file = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                file.Write(encrypted);
                file.Flush(flushToDisk: true);
            }

            // Replacing by rename means a crash leaves either the old session or the new one,
            // never a partial file.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this does nothing; it only
            // cleans up a failed write.
            File.Delete(temporaryPath);
        }
    }

    internal static void Forget(string path)
    {
        RejectLink(Path.GetDirectoryName(path)!);
        File.Delete(path);
    }

    /// <summary>
    /// While holding the sidecar lock, replace (or forget) the stored session
    /// only if it still equals the expected one.
    /// </summary>
    internal static bool ReplaceIfCurrent(string path, LauncherSavedSession? expected, LauncherSavedSession? replacement)
    {
        var directory = Path.GetDirectoryName(path)!;
        RejectLink(directory);
        Directory.CreateDirectory(directory);
        // Empty marker only: this sidecar serves as a lock and never holds a
        // session token.
        var lockPath = path + ".lock";
        RejectLink(lockPath);
        // FileShare.None makes a concurrent caller's open throw IOException rather than wait. The
        // lock lasts until return, covering read, compare and write.
        using var _ = new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // Record equality compares Token, Expires, RefreshToken and RevocationPending by value. A
        // session rewritten meanwhile returns false, and a null expected matches only a missing
        // file.
        if (Read(path) != expected)
        {
            return false;
        }

        if (replacement is null)
        {
            Forget(path);
        }
        else
        {
            replacement.Save(path);
        }
        return true;
    }

    /// <summary>CurrentUser DPAPI stops cross-account spending; links stop redirection inside an account.</summary>
    private static void RejectLink(string path)
    {
        // A path that does not exist yet has nothing to inspect.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Remembered sign-in requires ordinary local storage.");
        }
    }
}
