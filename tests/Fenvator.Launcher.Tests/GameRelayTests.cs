/*
 * Exercises the relay the launcher opens between a local UDP port and the game server. Each test
 * signs in through the shared fixture and takes a join ticket for the first eligible Live
 * character. It then either sends a datagram through the relay or has the ticket refused. Both
 * paths end by binding the relay's loopback port themselves, which shows the relay released it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Fenvator.Shared.Protocol;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class GameRelayTests(StandInFixture fixture)
{
    /// <summary>
    /// Loopback endpoint on the Live profile's port. The game side sends to it, and AssertPortFree
    /// binds it to prove nothing still listens there.
    /// </summary>
    private static readonly IPEndPoint Relay = new(IPAddress.Loopback, ServerProfile.Live.Port);

    private async Task<(LauncherAccountClient.Session Session, JoinTicket Ticket)> RequestJoinAsync()
    {
        var session = await fixture.SignInAsync();
        var character = (await session.GetCharactersAsync(ServerProfile.Live, default)).First(c => c.Eligible);
        return (session, await session.RequestJoinAsync(ServerProfile.Live, character.Id, default));
    }

    private static void AssertPortFree()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Bind throws a SocketException while anything still holds the port, so the call itself is
        // the assertion. The using declaration frees the port again.
        socket.Bind(Relay);
    }

    [Fact]
    public async Task DatagramReachesTheGameServerAndItsAnswerComesBackUntilDisposed()
    {
        var (session, ticket) = await RequestJoinAsync();
        var relay = await session.ConnectToGameAsync(ServerProfile.Live, ticket, Path.GetTempPath(), default);
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // A random datagram of the largest size the protocol allows checks that a full payload
        // comes back from the game server byte for byte.
        var datagram = new byte[PlayProtocol.MaximumDatagram];
        Random.Shared.NextBytes(datagram);

        await game.SendAsync(datagram, Relay);
        var answer = await game.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // Disposing first and then awaiting Completion checks that disposal alone ends the relay
        // within five seconds.
        relay.Dispose();
        await relay.Completion.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(datagram, answer.Buffer);
        Assert.False(relay.IsConnected);
        AssertPortFree();
    }

    [Theory]
    [InlineData("used")]
    [InlineData("unknown")]
    public async Task RefusedTicketThrowsAndFreesThePort(string kind)
    {
        var (session, ticket) = await RequestJoinAsync();
        // For "used", one connection spends the ticket and is disposed, so the attempt below
        // presents a ticket that was already taken. Otherwise a 64-character ticket the service
        // never issued is sent with the real profile.
        if (kind == "used") (await session.ConnectToGameAsync(ServerProfile.Live, ticket, "", default)).Dispose();
        else ticket = new JoinTicket { Ticket = new string('a', 64), Profile = ticket.Profile };

        var refusal = await Assert.ThrowsAsync<WebSocketException>(
            () => session.ConnectToGameAsync(ServerProfile.Live, ticket, "", default));

        // The refusal surfaces as a WebSocketException whose message carries the 401 status, and
        // the port must be free even though the connection failed.
        Assert.Contains("401", refusal.Message);
        AssertPortFree();
    }
}
