namespace Fenvator.Launcher;

internal sealed class GameRelay : IDisposable
{
    internal bool IsConnected => throw new NotImplementedException();
    internal Task Completion => throw new NotImplementedException();

    internal static Task<GameRelay> ConnectAsync(Uri playUri, string ticket, int port, string gameFolder,
        HttpClient transport, CancellationToken token) => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
