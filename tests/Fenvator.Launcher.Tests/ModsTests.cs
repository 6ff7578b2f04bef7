using System.Security.Cryptography;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class ModsTests(StandInFixture fixture) : IDisposable
{
    private readonly string storage = Directory.CreateTempSubdirectory("fenvator-mods-").FullName;
    private Fenvator.StandIn.ModCatalogs Mods => fixture.StandIn.Mods;
    /// <summary>
    /// Where LoadAsync keeps the last accepted Live catalog; the refusal test compares its text
    /// before and after a refused load.
    /// </summary>
    private string CachedCatalog => Path.Combine(storage, "Mods", "live", "catalog.json");

    public void Dispose()
    {
        Mods.SignWithOtherKey = Mods.TamperAssets = Mods.FailCatalog = false;
        Directory.Delete(storage, true);
    }

    [Fact]
    public async Task SignedCatalogIsCachedAndTheSelectedFilesAreDownloadedAndVerified()
    {
        var session = await fixture.SignInAsync();
        var preferences = new LauncherPreferences();
        preferences.OptionalMods(ServerProfile.Live).Add("night-lighting");

        var catalog = await LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default);
        var files = catalog!.SelectedFiles(preferences.OptionalMods(ServerProfile.Live));
        var verified = await LauncherMods.PrepareAsync(session, ServerProfile.Live, storage, files, new Progress<string>(), default);

        Assert.Equal(Mods.Revision("live"), catalog.Revision);
        Assert.True(File.Exists(CachedCatalog));
        // Order() makes the comparison independent of the order in which files were downloaded.
        Assert.Equal(["models/fenvator/badge.txd", "models/fenvator/lights.dff"], verified.Select(file => file.File.Path).Order());
        // Each cached file is hashed again from disk and compared as lowercase hex, so what
        // actually sits in the cache matches the catalog.
        Assert.All(verified, file => Assert.Equal(file.File.Sha256,
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file.CachedPath)))));
    }

    [Theory]
    [InlineData("signed with the other channel's key")]
    [InlineData("older revision")]
    public async Task RefusedCatalogLeavesTheCachedOne(string fault)
    {
        var session = await fixture.SignInAsync();
        var revision = Mods.Revision("live");
        await LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default);
        var cached = File.ReadAllText(CachedCatalog);
        // One revision lower makes the server offer a catalog older than the cached one, which
        // must be refused just like a bad signature.
        if (fault == "older revision") Mods.SetRevision("live", revision - 1);
        else Mods.SignWithOtherKey = true;
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default));
            // The cached text must be unchanged, so a refused catalog never overwrites the last
            // accepted one.
            Assert.Equal(cached, File.ReadAllText(CachedCatalog));
        }
        finally { Mods.SetRevision("live", revision); }
    }

    [Fact]
    public async Task TamperedAssetIsRefusedAndNotCached()
    {
        var session = await fixture.SignInAsync();
        var catalog = await LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default);
        // Tampering starts only after the catalog loaded, so the catalog is accepted and only the
        // asset bytes fail their check.
        Mods.TamperAssets = true;

        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherMods.PrepareAsync(session, ServerProfile.Live, storage,
            catalog!.SelectedFiles(new HashSet<string>()), new Progress<string>(), default));
        // GetFiles needs the assets folder to exist, yet it must hold no file, so a download that
        // failed its check is not kept.
        Assert.Empty(Directory.GetFiles(Path.Combine(storage, "Mods", "live", "assets")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ServerErrorFallsBackToTheCachedUnexpiredCatalogOnly(bool cached)
    {
        var session = await fixture.SignInAsync();
        // With cached false nothing is loaded first, so no catalog is on disk when the server
        // starts failing.
        var first = cached ? await LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default) : null;
        Mods.FailCatalog = true;

        var load = LauncherMods.LoadAsync(session, ServerProfile.Live, storage, default);

        if (cached) Assert.Equal(first!.Revision, (await load)!.Revision);
        else Assert.Equal(System.Net.HttpStatusCode.ServiceUnavailable, (await Assert.ThrowsAsync<HttpRequestException>(() => load)).StatusCode);
    }
}
