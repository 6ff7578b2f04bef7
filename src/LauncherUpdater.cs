using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Fenvator.Launcher;

internal sealed record LauncherUpdateCheck(bool Started, bool Required, string Status);

internal static class LauncherUpdater
{
    private const string ApplySwitch = "--apply-fenvator-launcher-update";
    private const string ConfirmSwitch = "--confirm-fenvator-launcher-update";
    private const string RestoredSwitch = "--restored-fenvator-launcher-update";
    private const string PreviousName = "previous.exe";

    internal static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENVATOR", "Launcher");
    /// <summary>
    /// Holds one update at a time: the saved release.json, the package and, while it is applied,
    /// the previous launcher. The receipt lives beside it so removing the folder keeps it.
    /// </summary>
    internal static readonly string UpdateFolder = Path.Combine(DataFolder, "update");
    internal static readonly string ReceiptFile = Path.Combine(DataFolder, "update-receipt.json");

    /// <summary>
    /// Redirects and cookies are off as in LauncherAccountClient. Both downloads are streamed, so
    /// DownloadAsync enforces their limits; the timeout covers each response's headers.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        MaxResponseContentBufferSize = LauncherRelease.ManifestLimit,
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Started: the package was started with the apply switch and this launcher must exit.
    /// Required: connecting stays blocked until the launcher reaches a required revision.
    /// </summary>
    internal static async Task<LauncherUpdateCheck> CheckAsync(IProgress<string> progress, CancellationToken token,
        HttpClient? transport = null)
    {
        var client = transport ?? Http;
        var installed = LauncherRelease.InstalledRevision;
        var receipt = ReadReceipt();
        // A required revision that could not be installed keeps blocking even when the feed can't
        // be read now.
        var required = receipt.Required > installed;
        LauncherRelease release;
        byte[] manifest;
        try
        {
            using var pointer = new MemoryStream();
            await DownloadAsync(client, LauncherRelease.PointerName, LauncherRelease.ManifestLimit, pointer,
                null, token).ConfigureAwait(false);
            manifest = pointer.ToArray();
            release = LauncherRelease.VerifyStartup(manifest, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            return new(false, required, "Could not check for launcher updates: " + exception.Message);
        }

        if (release.Revision <= installed) return new(false, required, "The launcher is up to date.");
        required |= release.Required;
        // A revision that failed once is left to a newer release rather than tried at every start.
        if (release.Revision == receipt.Failed)
            return new(false, required, $"Launcher {release.Version} could not be installed before and will not be retried.");

        var package = Path.Combine(UpdateFolder, release.PackageName);
        try
        {
            RemoveUpdateFolder();
            Directory.CreateDirectory(UpdateFolder);
            await File.WriteAllBytesAsync(Path.Combine(UpdateFolder, LauncherRelease.PointerName), manifest, token)
                .ConfigureAwait(false);
            using (var output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536,
                       FileOptions.Asynchronous))
            {
                await DownloadAsync(client, release.PackageName, release.Bytes, output,
                    percent => progress.Report($"Downloading launcher {release.Version} · {percent}%"), token)
                    .ConfigureAwait(false);
                output.Flush(true);
            }
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            TryRemoveUpdateFolder();
            return new(false, required, "Could not download the launcher update: " + exception.Message);
        }

        try
        {
            progress.Report($"Checking launcher {release.Version}…");
            release.CheckPackage(package);
            var launcher = Environment.ProcessPath ?? throw new IOException("The launcher's own path is unknown.");
            release.CheckVersion(launcher);
            // The apply step replaces this launcher once this process, named by its id, has exited.
            Start(package, ApplySwitch, UpdateFolder, launcher,
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            return new(true, required, $"Restarting to install launcher {release.Version}…");
        }
        catch (Exception exception) when (IsFailure(exception, token))
        {
            // The complete package was refused or could not be started, which a retry would not
            // change.
            Record(release, applied: false);
            TryRemoveUpdateFolder();
            return new(false, required, $"Launcher {release.Version} could not be installed: {exception.Message}");
        }
    }

    /// <summary>
    /// Runs in the downloaded package, started by CheckAsync with the update folder, the installed
    /// launcher's path and the old launcher's process id. Never throws: the app shuts down after it.
    /// </summary>
    internal static async Task ApplyAsync(string[] args)
    {
        if (args is not [_, var folder, var launcher, var id]
            || !int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var processId)) return;
        try
        {
            using var old = Process.GetProcessById(processId);
            await old.WaitForExitAsync().ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // Already exited.
        }

        var previous = Path.Combine(folder, PreviousName);
        var replaced = false;
        try
        {
            // The package is checked again, as another process may have changed the folder since.
            var release = await ReadSavedReleaseAsync(folder, default).ConfigureAwait(false);
            var package = Path.Combine(folder, release.PackageName);
            release.CheckPackage(package);
            // Files of the process that just exited may stay locked for a moment.
            await RetryAsync(() => File.Copy(launcher, previous, true), default).ConfigureAwait(false);
            replaced = true;
            await RetryAsync(() => File.Copy(package, launcher, true), default).ConfigureAwait(false);
            Start(launcher, ConfirmSwitch, folder);
            return;
        }
        catch (Exception exception) when (IsFailure(exception, default))
        {
            // Falls through to the last working launcher, whose restart records the failure.
        }

        try
        {
            if (replaced) await RetryAsync(() => File.Copy(previous, launcher, true), default).ConfigureAwait(false);
            Start(launcher, RestoredSwitch, folder);
        }
        catch (Exception exception) when (IsFailure(exception, default))
        {
            // Nothing is left to start.
        }
    }

    /// <summary>
    /// The restarted launcher records the outcome and removes the update folder. Returns quietly
    /// when cancelled, as the window checks its own lifetime afterwards.
    /// </summary>
    internal static async Task FinishStartupAsync(string updateDirectory, bool applied, CancellationToken token)
    {
        // Only the launcher's own update folder is read and removed, whatever the argument names.
        if (!string.Equals(Path.GetFullPath(updateDirectory).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(UpdateFolder), StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            Record(await ReadSavedReleaseAsync(UpdateFolder, token).ConfigureAwait(false), applied);
        }
        catch (Exception exception) when (IsFailure(exception, default))
        {
            // Without a readable release there is no revision to record.
        }

        try
        {
            // The package may still be running while its apply step exits.
            await RetryAsync(RemoveUpdateFolder, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or OperationCanceledException)
        {
            // Left for the next update, which empties the folder first.
        }
    }

    /// <summary>The release.json that CheckAsync saved in the update folder, verified again.</summary>
    private static async Task<LauncherRelease> ReadSavedReleaseAsync(string folder, CancellationToken token)
        => LauncherRelease.Verify(
            await File.ReadAllBytesAsync(Path.Combine(folder, LauncherRelease.PointerName), token).ConfigureAwait(false),
            DateTimeOffset.UtcNow, allowExpired: true);

    /// <summary>
    /// Applied and Failed are the last revisions that were installed or refused. Required is the
    /// highest revision a required release asked for; below it the launcher keeps reporting Required.
    /// </summary>
    private static void Record(LauncherRelease release, bool applied)
    {
        var receipt = ReadReceipt();
        receipt = applied ? receipt with { Applied = release.Revision } : receipt with { Failed = release.Revision };
        if (release.Required) receipt = receipt with { Required = Math.Max(receipt.Required, release.Revision) };
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllBytes(ReceiptFile,
                JsonSerializer.SerializeToUtf8Bytes(receipt, LauncherReleaseJson.Default.UpdateReceipt));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without a receipt, a failed revision may be tried once more.
        }
    }

    private static UpdateReceipt ReadReceipt()
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllBytes(ReceiptFile), LauncherReleaseJson.Default.UpdateReceipt)
                   ?? new(0, 0, 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(0, 0, 0);
        }
    }

    private static async Task DownloadAsync(HttpClient client, string name, long limit, Stream destination,
        Action<long>? percent, CancellationToken token)
    {
        using var response = await client.GetAsync(new Uri(new Uri(LauncherRelease.FeedRoot), name),
            HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        var buffer = new byte[65536];
        long total = 0, reported = -1;
        int read;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Checked before the write, so the destination never holds more than the limit.
            if (total > limit) throw new InvalidDataException("The launcher update download was too large.");
            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            if (percent is not null && total * 100 / limit != reported) percent(reported = total * 100 / limit);
        }
    }

    private static void Start(string executable, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
    }

    private static void RemoveUpdateFolder()
    {
        if (Directory.Exists(UpdateFolder)) Directory.Delete(UpdateFolder, true);
    }

    private static void TryRemoveUpdateFolder()
    {
        try { RemoveUpdateFolder(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static async Task RetryAsync(Action action, CancellationToken token)
    {
        // About ten seconds, then the last failure is thrown.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < 20)
            {
                await Task.Delay(500, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The failures that become a Status; cancellation by the caller's token is passed on, a
    /// timeout is not.
    /// </summary>
    private static bool IsFailure(Exception exception, CancellationToken token) => exception is IOException
        or UnauthorizedAccessException or InvalidDataException or FormatException or JsonException
        or HttpRequestException or Win32Exception
        || exception is OperationCanceledException && !token.IsCancellationRequested;
}
