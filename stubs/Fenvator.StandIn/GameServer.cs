// Stands in for the FENVATOR game servers: one UDP socket per profile (live 7777, test 7778) that
// answers the status query ('i') from its own state and echoes every other datagram; the text
// datagrams "connect <nickname>" and "spawn <nickname>" join a player and move a direct join on.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Fenvator.StandIn;

public sealed class GameServer : IDisposable
{
    /// <summary>Each profile's game port.</summary>
    internal static readonly Dictionary<string, int> Ports = new() { ["live"] = 7777, ["test"] = 7778 };

    private readonly AccountService accounts;
    private readonly CancellationTokenSource stopping = new();
    private readonly List<Socket> sockets = [];
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> players = new();

    internal GameServer(IPAddress address, AccountService accounts)
    {
        this.accounts = accounts;
        foreach (var (profile, port) in Ports)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(address, port));
            sockets.Add(socket);
            players[profile] = new();
            _ = ServeAsync(profile, socket);
        }
    }

    /// <summary>Test control: false drops every datagram unanswered.</summary>
    public bool Answering { get; set; } = true;

    /// <summary>Players that have connected to this profile's server.</summary>
    public int Players(string profile) => players[profile].Count;

    public int MaximumPlayers(string profile) => accounts.Data.Profiles[profile].MaximumPlayers;

    private async Task ServeAsync(string profile, Socket socket)
    {
        var buffer = new byte[65_536];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!stopping.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try { received = await socket.ReceiveFromAsync(buffer, any, stopping.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            if (!Answering) continue;
            var datagram = buffer.AsMemory(0, received.ReceivedBytes);
            var text = Encoding.ASCII.GetString(datagram.Span);
            if (text.StartsWith("connect ", StringComparison.Ordinal))
            {
                players[profile][text[8..]] = true;
                if (profile == "live") accounts.AdvanceDirectJoin(text[8..], "pending", "claimed");
            }
            else if (text.StartsWith("spawn ", StringComparison.Ordinal) && profile == "live")
                accounts.AdvanceDirectJoin(text[6..], "claimed", "spawned");
            var answer = datagram.Length == 11 && text.StartsWith("SAMP", StringComparison.Ordinal) && text[10] == 'i'
                ? Information(profile, datagram) : datagram;
            try { await socket.SendToAsync(answer, received.RemoteEndPoint, stopping.Token); }
            catch (SocketException) { }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>The query's 11 bytes, then password, players, maximum, hostname, gamemode, language.</summary>
    private ReadOnlyMemory<byte> Information(string profile, ReadOnlyMemory<byte> query)
    {
        var data = accounts.Data.Profiles[profile];
        using var answer = new MemoryStream();
        using var writer = new BinaryWriter(answer);
        writer.Write(query.Span);
        writer.Write((byte)0);
        writer.Write((ushort)Players(profile));
        writer.Write((ushort)data.MaximumPlayers);
        foreach (var value in new[] { data.Hostname, data.Gamemode, data.Language })
        {
            writer.Write(Encoding.ASCII.GetByteCount(value));
            writer.Write(Encoding.ASCII.GetBytes(value));
        }
        writer.Flush();
        return answer.ToArray();
    }

    public void Dispose()
    {
        stopping.Cancel();
        foreach (var socket in sockets) socket.Dispose();
    }
}
