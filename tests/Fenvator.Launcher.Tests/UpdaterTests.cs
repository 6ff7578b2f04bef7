using System.Text.Json;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class UpdaterTests : IDisposable
{
    private readonly StandInFixture fixture;
    private readonly string temp = Directory.CreateTempSubdirectory("fenvator-update-").FullName;
    // A built managed assembly carries the product version (1.0.0) that a release must name.
    private readonly string package;
    /// <summary>
    /// Every progress text CheckAsync reports, in the order it came.
    /// </summary>
    private readonly List<string> progress = [];

    public UpdaterTests(StandInFixture fixture)
    {
        this.fixture = fixture;
        package = Path.Combine(temp, "package.exe");
        File.Copy(typeof(LauncherUpdater).Assembly.Location, package);
        // Clearing before the test as well means a folder or receipt left by an earlier run can't
        // change the result.
        Reset();
    }

    public void Dispose()
    {
        Reset();
        Directory.Delete(temp, true);
    }

    private static void Reset()
    {
        // Both locations are static members of LauncherUpdater, shared by all tests, so each test
        // must start with them absent.
        if (Directory.Exists(LauncherUpdater.UpdateFolder)) Directory.Delete(LauncherUpdater.UpdateFolder, true);
        if (File.Exists(LauncherUpdater.ReceiptFile)) File.Delete(LauncherUpdater.ReceiptFile);
    }

    /// <summary>
    /// Reads the receipt through the generated JSON context the launcher uses for it.
    /// </summary>
    private static UpdateReceipt Receipt() =>
        JsonSerializer.Deserialize(File.ReadAllBytes(LauncherUpdater.ReceiptFile), LauncherReleaseJson.Default.UpdateReceipt)!;

    /// <summary>
    /// Recorder adds each message at once, unlike Progress&lt;T&gt;, so the list is complete when
    /// CheckAsync returns. A test may pass its own transport to interfere with downloads.
    /// </summary>
    private Task<LauncherUpdateCheck> CheckAsync(HttpClient? transport = null) => LauncherUpdater.CheckAsync(
        new Recorder(progress), default, transport ?? fixture.StandIn.CreateTransport());

    [Fact]
    public async Task NewerReleaseIsDownloadedAndCheckedAndAFailedRevisionIsNotRetried()
    {
        fixture.StandIn.Feed.Publish(package, 2, required: true);

        var first = await CheckAsync();
        var second = await CheckAsync();

        // The package arrived whole and matched; CheckVersion then reads the running executable,
        // here the dotnet host, which has no product version, so the handover never starts.
        Assert.Contains("Downloading launcher 1.0.0 · 100%", progress);
        Assert.Equal(new(false, true, "Launcher 1.0.0 could not be installed: The executable has an invalid product version."), first);
        // The failed install is kept in the receipt, which is what makes the second check refuse
        // revision 2 without downloading again.
        Assert.Equal(new UpdateReceipt(0, 2, 2), Receipt());
        Assert.False(Directory.Exists(LauncherUpdater.UpdateFolder));
        Assert.Equal(new(false, true, "Launcher 1.0.0 could not be installed before and will not be retried."), second);
        // A single 100% line shows the second check never downloaded the package.
        Assert.Single(progress, text => text.EndsWith("100%"));
    }

    [Fact]
    public async Task InstalledRevisionIsUpToDate()
    {
        fixture.StandIn.Feed.Publish(package, 1, required: true);

        // Publishing revision 1 must give up to date, so the running launcher counts as that
        // revision.
        Assert.Equal(new(false, false, "The launcher is up to date."), await CheckAsync());
    }

    [Theory]
    [InlineData("test", "This release cannot move the launcher to the shared update feed.")]
    [InlineData("tampered", "The update executable did not match the signed release.")]
    public async Task ReleaseOfTheOtherChannelOrTamperedPackageIsRefused(string fault, string reason)
    {
        // For "test" the release goes on the test channel, which the live launcher must not move
        // to. For "tampered" the release is sound and only the downloaded bytes change.
        fixture.StandIn.Feed.Publish(package, 2, fault == "test" ? "test" : "live");

        var result = await CheckAsync(fault == "tampered" ? new HttpClient(new Tampering(fixture.StandIn.CreateTransport())) : null);

        Assert.False(result.Started);
        // EndsWith allows a leading part, such as the version, before the reason.
        Assert.EndsWith(reason, result.Status);
    }

    [Fact]
    public async Task ApplyStepRestoresThePreviousLauncherWhenTheNewOneCannotStartAndTheFailureIsRecorded()
    {
        fixture.StandIn.Feed.Publish(package, 2);
        // The manifest is fetched directly so the test can lay out the update folder as a finished
        // download would.
        var manifest = await fixture.StandIn.CreateTransport().GetByteArrayAsync("https://updates.fenvator.example/launcher/release.json");
        Directory.CreateDirectory(LauncherUpdater.UpdateFolder);
        File.WriteAllBytes(Path.Combine(LauncherUpdater.UpdateFolder, "release.json"), manifest);
        // Verify checks the manifest and gives its package name, so the copy lands under the name
        // ApplyAsync looks for.
        File.Copy(package, Path.Combine(LauncherUpdater.UpdateFolder, LauncherRelease.Verify(manifest, DateTimeOffset.UtcNow).PackageName));
        var launcher = Path.Combine(temp, "launcher.exe");
        File.WriteAllText(launcher, "previous launcher");

        // No process has this id: the old launcher has exited. The package is put in place, but
        // a Windows executable can't start here, so the previous launcher is put back.
        await LauncherUpdater.ApplyAsync(["--apply-fenvator-launcher-update", LauncherUpdater.UpdateFolder, launcher, $"{int.MaxValue}"]);
        // previous.exe keeps the replaced launcher; it is read before FinishStartupAsync, because
        // the folder is gone afterwards.
        var kept = File.ReadAllText(Path.Combine(LauncherUpdater.UpdateFolder, "previous.exe"));
        // applied: false reports that the new launcher did not start, which leads to the receipt
        // and the removed folder checked below.
        await LauncherUpdater.FinishStartupAsync(LauncherUpdater.UpdateFolder, applied: false, default);

        Assert.Equal("previous launcher", File.ReadAllText(launcher));
        Assert.Equal("previous launcher", kept);
        Assert.Equal(new UpdateReceipt(0, 2, 0), Receipt());
        Assert.False(Directory.Exists(LauncherUpdater.UpdateFolder));
        // The failed revision must not be started again on the next check.
        Assert.False((await CheckAsync()).Started);
    }

    /// <summary>Reports at once, so the test sees every step in order.</summary>
    private sealed class Recorder(List<string> messages) : IProgress<string>
    {
        /// <summary>
        /// Adds on the caller's thread, so the list fills in step with CheckAsync.
        /// </summary>
        public void Report(string value) => messages.Add(value);
    }

    /// <summary>Changes the last byte of every package on its way from the feed.</summary>
    private sealed class Tampering(HttpClient feed) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await feed.GetAsync(request.RequestUri, token);
            // Only .exe downloads are altered, so the signed manifest still verifies.
            if (!request.RequestUri!.AbsolutePath.EndsWith(".exe")) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(token);
            // Flipping the lowest bit of the last byte keeps the length but changes the content,
            // so only the check against the signed release can catch it.
            bytes[^1] ^= 1;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }
}
