// Starts the stand-ins for the account service, the update feed and the game server from the
// command line, and prints where they are.
using System.Runtime.InteropServices;

namespace Fenvator.StandIn;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        var defaults = new StandInOptions();
        await using var standIn = await StandIn.StartAsync(new StandInOptions
        {
            DataFolder = Option("--data") ?? defaults.DataFolder,
            GameServerAddress = Option("--game-server") ?? defaults.GameServerAddress,
            HttpsPort = int.Parse(Option("--https-port") ?? "0")
        });
        var certificate = Path.GetFullPath(Option("--certificate") ?? Path.Combine(Path.GetTempPath(), "fenvator-stand-in.crt"));
        File.WriteAllText(certificate, standIn.Certificate.ExportCertificatePem());
        if (Option("--publish") is { } package)
        {
            standIn.Feed.Publish(package, long.Parse(Option("--revision") ?? "1"), Option("--channel") ?? "live",
                args.Contains("--required"), args.Contains("--rollback"));
        }

        var server = Option("--game-server") ?? defaults.GameServerAddress;
        Console.WriteLine($"Account service  https://127.0.0.1:{standIn.HttpsPort}/api/launcher/  (any host name, e.g. {StandIn.HostNames[0]})");
        Console.WriteLine($"Update feed      https://127.0.0.1:{standIn.HttpsPort}/launcher/  (e.g. {StandIn.HostNames[1]})"
            + (Option("--publish") is null ? ", nothing published" : $", {Option("--publish")} published"));
        Console.WriteLine($"Game servers     live {server}:{GameServer.Ports["live"]}, test {server}:{GameServer.Ports["test"]} (UDP)");
        Console.WriteLine($"Certificate      {certificate} (trust it, and map the host names to 127.0.0.1, for a launcher to connect)");
        Console.WriteLine("Press Ctrl+C to stop.");
        var stop = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => stop.TrySetResult());
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => stop.TrySetResult());
        await stop.Task;
    }
}
