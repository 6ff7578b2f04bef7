namespace Fenvator.Launcher;

internal static class ServerStatus
{
    internal static Task<(int Players, int MaximumPlayers, long RoundTripMilliseconds)?> QueryAsync(
        ServerProfile profile, CancellationToken token) => throw new NotImplementedException();
}
