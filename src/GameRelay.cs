using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Fenvator.Shared.Protocol;

namespace Fenvator.Launcher;

/// <summary>
/// Joins the game client's UDP traffic on 127.0.0.1 to the account service's play socket: each
/// datagram from the client becomes one binary message, and each message goes back to the
/// endpoint that last sent a datagram. Either side closing or failing ends both.
/// </summary>
internal sealed class GameRelay : IDisposable
{
    private readonly Socket udp;
    private readonly ClientWebSocket socket;
    // The game client's endpoint, known once it has sent a datagram; messages before then are dropped.
    private EndPoint? gameClient;

    private GameRelay(Socket udp, ClientWebSocket socket)
    {
        this.udp = udp;
        this.socket = socket;
        Completion = RunAsync();
    }

    internal bool IsConnected => !Completion.IsCompleted;

    /// <summary>Ends, never faulted, when the relay has stopped and released both sockets.</summary>
    internal Task Completion { get; }

    /// <summary>
    /// The token bounds only the connect; the relay then runs until either side ends or Dispose.
    /// A refused ticket (401 before the upgrade) throws WebSocketException. gameFolder is not used
    /// by the relay.
    /// </summary>
    internal static async Task<GameRelay> ConnectAsync(Uri playUri, string ticket, int port, string gameFolder,
        HttpClient transport, CancellationToken token)
    {
        var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var socket = new ClientWebSocket();
        try
        {
            // The port is bound first, so a port already in use does not spend the single-use ticket.
            udp.Bind(new IPEndPoint(IPAddress.Loopback, port));
            socket.Options.AddSubProtocol(PlayProtocol.SubProtocol);
            socket.Options.SetRequestHeader(PlayProtocol.TicketHeader, ticket);
            // With an HttpClient as the invoker, the upgrade is sent with ResponseHeadersRead, so
            // the client's Timeout bounds only the handshake and nothing is buffered.
            await socket.ConnectAsync(playUri, transport, token).ConfigureAwait(false);
            // Both sides must name the subprotocol; a server that names none speaks something else.
            if (socket.SubProtocol != PlayProtocol.SubProtocol)
            {
                throw new WebSocketException(WebSocketError.UnsupportedProtocol);
            }
            return new GameRelay(udp, socket);
        }
        catch
        {
            socket.Dispose();
            udp.Dispose();
            throw;
        }
    }

    private async Task RunAsync()
    {
        var up = ForwardDatagramsAsync();
        var down = ForwardMessagesAsync();
        await Task.WhenAny(up, down).ConfigureAwait(false);
        Dispose();
        try
        {
            await Task.WhenAll(up, down).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException or WebSocketException
            or ObjectDisposedException or OperationCanceledException)
        {
            // A closed or failed socket on either side is how the relay ends; the window only
            // needs to see that it has ended.
        }
    }

    private async Task ForwardDatagramsAsync()
    {
        // Large enough for any UDP datagram, so a larger one is seen whole and dropped rather than
        // truncated (Linux) or failing the receive (Windows).
        var buffer = new byte[65_536];
        while (true)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await udp.ReceiveFromAsync(buffer, SocketFlags.None,
                    new IPEndPoint(IPAddress.Any, 0)).ConfigureAwait(false);
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
            {
                // Windows reports an ICMP "port unreachable" for an earlier reply here; the game
                // client may have moved to a new port, so the relay keeps listening.
                continue;
            }
            gameClient = received.RemoteEndPoint;
            if (received.ReceivedBytes is < 1 or > PlayProtocol.MaximumDatagram)
            {
                continue;
            }
            await socket.SendAsync(buffer.AsMemory(0, received.ReceivedBytes), WebSocketMessageType.Binary,
                true, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task ForwardMessagesAsync()
    {
        var buffer = new byte[PlayProtocol.MaximumDatagram];
        while (true)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                if (count == buffer.Length)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, null,
                        CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                result = await socket.ReceiveAsync(buffer.AsMemory(count), CancellationToken.None)
                    .ConfigureAwait(false);
                count += result.Count;
            }
            while (!result.EndOfMessage && result.MessageType == WebSocketMessageType.Binary);

            if (result.MessageType != WebSocketMessageType.Binary)
            {
                // The server's close is answered; a text message breaks the protocol.
                await socket.CloseOutputAsync(result.MessageType == WebSocketMessageType.Close
                        ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.InvalidMessageType,
                    null, CancellationToken.None).ConfigureAwait(false);
                return;
            }
            if (count > 0 && gameClient is { } target)
            {
                await udp.SendToAsync(buffer.AsMemory(0, count), SocketFlags.None, target).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Closes both sockets, which frees the port and ends Completion.</summary>
    public void Dispose()
    {
        socket.Dispose();
        udp.Dispose();
    }
}
