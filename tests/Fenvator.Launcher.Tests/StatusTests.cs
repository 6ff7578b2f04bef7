using System.Net;
using System.Net.Sockets;
using Fenvator.Launcher;

namespace Fenvator.Launcher.Tests;

[Collection("stand-ins")]
public sealed class ServerStatusTests(StandInFixture fixture)
{
    [Fact]
    public async Task StatusComesFromTheGameServerAndIsNullWhenItDoesNotAnswer()
    {
        var server = fixture.StandIn.GameServer;
        // A player joins first so the count is non-zero; with zero players the equality below
        // would say little.
        using (var player = new UdpClient())
        {
            player.Connect(ConnectionAddress.Endpoints[ServerProfile.Test]);
            await player.SendAsync("connect Status_Probe"u8.ToArray());
            // Waiting for the echo makes sure the server has taken the connect before the status
            // is queried.
            await player.ReceiveAsync();
        }

        var status = await ServerStatus.QueryAsync(ServerProfile.Test, default);

        Assert.NotEqual(0, server.Players("test"));
        Assert.Equal((server.Players("test"), server.MaximumPlayers("test")), (status!.Value.Players, status.Value.MaximumPlayers));
        // With answering off, QueryAsync must give null rather than throw; finally restores
        // answering for the rest of the collection.
        server.Answering = false;
        try { Assert.Null(await ServerStatus.QueryAsync(ServerProfile.Test, default)); }
        finally { server.Answering = true; }
    }
}

public sealed class StatusTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenvator-status-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task ClientStartReceivesHostPortNicknameAndFolder()
    {
        // The stub lives in the repository, found by walking up from the test's output folder.
        var stub = Path.Combine(RepositoryRoot(), "stubs", "open.mp", "omp-launcher.exe");
        var record = Path.Combine(folder, "arguments.txt");
        // The test reads the file this variable names to see the arguments the stub received, one
        // per line.
        Environment.SetEnvironmentVariable("FENVATOR_OPENMP_ARGS", record);
        var executable = OpenMpClient.FindExecutable(stub);

        OpenMpClient.Start(executable!, "127.0.0.1", 7777, "Maya_Reed", @"C:\Games\GTA San Andreas");

        // The client runs as a separate process, so the test polls for the file up to 100 times at
        // 100 ms, ten seconds in all.
        for (var wait = 0; !File.Exists(record) && wait < 100; wait++) await Task.Delay(100);
        Assert.Equal(["-h", "127.0.0.1", "-p", "7777", "-n", "Maya_Reed", "-g", @"C:\Games\GTA San Andreas"],
            File.ReadAllLines(record));
    }

    [Fact]
    public void IsExecutableRefusesAnotherFileNameOrAMissingFile()
    {
        var other = Path.Combine(folder, "samp.exe");
        File.WriteAllText(other, "");

        // A file counts only with the client's own name and only if it exists, and FindExecutable
        // must not hand back the wrong-named file.
        Assert.False(OpenMpClient.IsExecutable(other));
        Assert.False(OpenMpClient.IsExecutable(Path.Combine(folder, "omp-launcher.exe")));
        Assert.NotEqual(other, OpenMpClient.FindExecutable(other));
    }

    [Theory]
    [InlineData("203.0.113.7", "203.0.113.7", true)]
    [InlineData("203.0.113.7", "", true)]
    [InlineData("203.0.113.7", "203.0.113.7,203.0.113.8", false)]
    [InlineData(null, "8.8.8.8,2001:4860::8888", true)]
    [InlineData(null, "8.8.8.8,10.1.2.3", false)]
    [InlineData(null, "172.20.0.1", false)]
    [InlineData(null, "192.168.1.1", false)]
    [InlineData(null, "169.254.1.1", false)]
    [InlineData(null, "100.64.0.1", false)]
    [InlineData(null, "224.0.0.1", false)]
    [InlineData(null, "::ffff:10.0.0.1", false)]
    [InlineData(null, "fd00::1", false)]
    [InlineData(null, "2001:0:4136:e378::1", false)]
    public void TrustedResolutionKeepsFixedAddressesAndPublicNames(string? expected, string resolved, bool trusted)
    {
        // Empty entries are dropped, so an empty string gives no addresses at all.
        var addresses = resolved.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse);

        // With a fixed address, the resolution passes when it is empty or just that address, and
        // fails when it adds another. Without one, the resolved addresses pass only when every one
        // is public. The private, link-local, shared, multicast, mapped private, unique-local and
        // Teredo cases must fail.
        Assert.Equal(trusted, ConnectionAddress.TrustedResolution(
            expected is null ? IPAddress.None : IPAddress.Parse(expected), addresses));
    }

    private static string RepositoryRoot()
    {
        // Parent becomes null at the filesystem root, so the walk throws if no ancestor holds the
        // stub folder.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "open.mp"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
