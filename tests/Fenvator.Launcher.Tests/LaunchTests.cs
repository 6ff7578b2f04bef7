using System.Net.Sockets;
using System.Text;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class LaunchTests(StandInFixture fixture)
{
    [Fact]
    public async Task DirectPlayWaitsUntilTheDisposableNicknameSpawns()
    {
        var session = await fixture.SignInAsync();
        var direct = await session.TryRequestDirectJoinAsync(ServerProfile.Live, 101, default);
        Assert.NotNull(direct);
        Assert.StartsWith("FENVATOR_", direct.Nickname);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var spawn = session.WaitForDirectSpawnAsync(direct, timeout.Token);
        // The test plays the client's part: it joins the server the launch hands the client.
        using var client = new UdpClient();
        client.Connect(ConnectionAddress.Endpoints[ServerProfile.Live]);
        async Task StepAsync(string step)
        {
            await client.SendAsync(Encoding.ASCII.GetBytes(step + direct.Nickname), timeout.Token);
            // The server echoes each datagram once it has taken it.
            await client.ReceiveAsync(timeout.Token);
        }

        await StepAsync("connect ");
        // Past one two-second poll, a wait that ended on "pending" or "claimed" would be over.
        await Task.Delay(TimeSpan.FromSeconds(2.5), timeout.Token);
        Assert.False(spawn.IsCompleted);
        await StepAsync("spawn ");
        await spawn;
    }

    [Theory]
    [InlineData("test", 201)]
    [InlineData("live", 101)]
    public async Task WithoutDirectPlayTheTicketPathIsTaken(string key, long characterId)
    {
        var session = await fixture.SignInAsync();
        var target = key == "test" ? ServerProfile.Test : ServerProfile.Live;
        // Live is refused direct play only by switching it off; Test never takes it.
        fixture.StandIn.Accounts.DirectPlay = key == "test";
        try
        {
            Assert.Null(await session.TryRequestDirectJoinAsync(target, characterId, default));
        }
        finally { fixture.StandIn.Accounts.DirectPlay = true; }
    }
}
