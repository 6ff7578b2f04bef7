namespace Fenvator.Launcher.Tests;

/// <summary>One stand-in (account service, update feed, game server) for the tests of the collection.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public Fenvator.StandIn.StandIn StandIn { get; private set; } = null!;

    public async Task InitializeAsync() => StandIn = await Fenvator.StandIn.StandIn.StartAsync(new());

    public async Task DisposeAsync() => await StandIn.DisposeAsync();

    /// <summary>The account client as the launcher makes it, reaching the stand-in by its transport.</summary>
    internal LauncherAccountClient Client() => new(SignInTests.Api, StandIn.CreateTransport());

    internal Task<LauncherAccountClient.Session> SignInAsync() => Client().SignInAsync("maya", "stand-in-password", default);
}

[CollectionDefinition("stand-ins")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
