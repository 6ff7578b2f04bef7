using System.Net;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class SignInTests(StandInFixture fixture)
{
    /// <summary>
    /// Base address for every client in the collection; StandInFixture builds its clients on it
    /// too, and portrait addresses resolve against it.
    /// </summary>
    internal static readonly Uri Api = new("https://ucp.fenvator.example/api/launcher/");

    [Fact]
    public async Task SignInGivesDisplayNameProfilesAndTheProfilesCharacters()
    {
        var client = fixture.Client();
        await client.CheckAvailableAsync(default);
        var session = await client.SignInAsync("maya", "stand-in-password", default);
        // A remembered session comes back without its display name, so the window reads it.
        var restored = client.Restore(session.Capture())!;

        // Without staying signed in, the session carries no refresh token.
        Assert.Null(session.RefreshToken);
        Assert.Equal("Maya", session.DisplayName);
        Assert.Equal("Maya", await restored.GetDisplayNameAsync(default));
        Assert.Equal([ServerProfile.Live, ServerProfile.Test], await restored.GetProfilesAsync(default));
        Assert.Equal([ServerProfile.Live, ServerProfile.Test], await restored.GetPlayableProfilesAsync(default));
        var characters = await restored.GetCharactersAsync(ServerProfile.Live, default);
        Assert.Equal(["Maya_Reed", "Old_Tom"], characters.Select(character => character.Name));
        // The expected address is the character's portrait path resolved against the API base with
        // Uri's relative rules.
        Assert.Equal(new Uri(Api, characters[0].PortraitPath), client.CharacterPortraitAddress(characters[0]));
        Assert.Equal(["Maya_Test"], (await restored.GetCharactersAsync(ServerProfile.Test, default)).Select(c => c.Name));
    }

    [Fact]
    public async Task WrongPasswordIsRejected()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => fixture.Client().SignInAsync("maya", "wrong-password", default));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task StaySignedInRenewsUntilRevoked()
    {
        var client = fixture.Client();
        await client.CheckAvailableAsync(default, requireStaySignedIn: true);
        var session = await client.SignInAsync("maya", "stand-in-password", default, staySignedIn: true);
        var refreshToken = session.RefreshToken!;

        var renewed = await client.RenewSignInAsync(refreshToken, default);
        // Renewal hands back the same refresh token, so revoking that one token below ends the
        // remembered sign-in.
        Assert.Equal(refreshToken, renewed.RefreshToken);
        Assert.Equal("Maya", await renewed.GetDisplayNameAsync(default));

        await client.RevokeSignInAsync(refreshToken, default);
        // After revocation the same token is refused with 401.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.RenewSignInAsync(refreshToken, default));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task ProfileInMaintenanceGivesItsMessage()
    {
        var session = await fixture.SignInAsync();
        fixture.StandIn.Accounts.SetMaintenance("live", true, "Back at noon.");
        try
        {
            Assert.Equal(new LauncherProfileState(true, "Back at noon."),
                await session.GetProfileStateAsync(ServerProfile.Live, default));
        }
        finally { fixture.StandIn.Accounts.SetMaintenance("live", false, null); }
    }

    /// <summary>
    /// A path is kept only when it is on the service host, is a PNG named after the character's own
    /// skin, and carries a version query of 16 lowercase hex digits. Another skin number, extension
    /// or host, or uppercase hex, falls back to the public image for that skin number. Skins 74 and
    /// 312 give no address, and neither does a missing skin.
    /// </summary>
    [Theory]
    [InlineData(12, "/static/theme/images/skins/12.png?v=0123456789abcdef", "https://ucp.fenvator.example/static/theme/images/skins/12.png?v=0123456789abcdef")]
    [InlineData(12, "/static/theme/images/skins/13.png?v=0123456789abcdef", "https://assets.open.mp/assets/images/skins/12.png")]
    [InlineData(12, "/static/theme/images/skins/12.gif?v=0123456789abcdef", "https://assets.open.mp/assets/images/skins/12.png")]
    [InlineData(12, "/static/theme/images/skins/12.png?v=0123456789ABCDEF", "https://assets.open.mp/assets/images/skins/12.png")]
    [InlineData(12, "https://elsewhere.example/static/theme/images/skins/12.png?v=0123456789abcdef", "https://assets.open.mp/assets/images/skins/12.png")]
    [InlineData(74, null, null)]
    [InlineData(312, null, null)]
    [InlineData(null, "/static/theme/images/skins/12.png?v=0123456789abcdef", null)]
    public void PortraitKeepsOnlyTheServicePathElseFallsBackOrIsRefused(int? skin, string? path, string? expected)
    {
        // Id, name and eligibility are fixed; only the skin and portrait path vary between cases.
        var address = new LauncherAccountClient(Api).CharacterPortraitAddress(new LauncherCharacter(1, "Maya_Reed", true, skin, path));

        // A null address compares as a null AbsoluteUri, which matches the null expectations.
        Assert.Equal(expected, address?.AbsoluteUri);
    }
}
