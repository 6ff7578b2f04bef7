using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Fenvator.Launcher;

/// <summary>
/// The game server's own status query (the SA-MP/open.mp "i" packet) over UDP.
/// </summary>
internal static class ServerStatus
{
    /// <summary>
    /// "SAMP", the server's IPv4 address, its port (little-endian) and the opcode.
    /// </summary>
    private const int HeaderLength = 11;
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Never throws: RefreshStatus awaits it without a catch, so a miss, a malformed answer or a
    /// cancelled check all come back as null.
    /// </summary>
    internal static async Task<(int Players, int MaximumPlayers, long RoundTripMilliseconds)?> QueryAsync(
        ServerProfile profile, CancellationToken token)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
        request.CancelAfter(AnswerTimeout);
        try
        {
            IPEndPoint endpoint = ConnectionAddress.Endpoints[profile];
            IPAddress? address = endpoint.Address;
            // The request carries the server's IPv4 address, so a name is resolved to IPv4 only.
            if (address == IPAddress.None)
                address = (await Dns.GetHostAddressesAsync(ConnectionAddress.UnresolvedName,
                    AddressFamily.InterNetwork, request.Token).ConfigureAwait(false)).FirstOrDefault();
            if (address is not { AddressFamily: AddressFamily.InterNetwork }) return null;

            byte[] query = new byte[HeaderLength];
            "SAMP"u8.CopyTo(query);
            address.GetAddressBytes().CopyTo(query, 4);
            BinaryPrimitives.WriteUInt16LittleEndian(query.AsSpan(8), (ushort)endpoint.Port);
            query[10] = (byte)'i';

            // Connected, so only datagrams from the server are received.
            using var socket = new UdpClient(AddressFamily.InterNetwork);
            socket.Connect(address, endpoint.Port);
            long started = Stopwatch.GetTimestamp();
            await socket.SendAsync(query, request.Token).ConfigureAwait(false);
            byte[] answer = (await socket.ReceiveAsync(request.Token).ConfigureAwait(false)).Buffer;
            long roundTrip = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return Read(query, answer) is var (players, maximum) ? (players, maximum, roundTrip) : null;
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException)
        {
            return null;
        }
    }

    /// <summary>
    /// The answer repeats the query, then a password byte, the player count, the maximum, and
    /// three length-prefixed strings (host name, game mode, language) that must end the datagram.
    /// </summary>
    private static (int Players, int MaximumPlayers)? Read(byte[] query, byte[] answer)
    {
        int offset = HeaderLength + 5;
        if (answer.Length < offset || !answer.AsSpan(0, HeaderLength).SequenceEqual(query)) return null;
        for (int text = 0; text < 3; text++)
        {
            if (answer.Length - offset < 4) return null;
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(answer.AsSpan(offset));
            if (length > (uint)(answer.Length - offset - 4)) return null;
            offset += 4 + (int)length;
        }
        if (offset != answer.Length) return null;
        return (BinaryPrimitives.ReadUInt16LittleEndian(answer.AsSpan(HeaderLength + 1)),
            BinaryPrimitives.ReadUInt16LittleEndian(answer.AsSpan(HeaderLength + 3)));
    }
}
