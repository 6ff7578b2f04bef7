namespace Fenvator.Launcher;

internal static class OpenMpClient
{
    internal static bool IsGtaRunning() => throw new NotImplementedException();
    internal static string? ReadInstalledNickname() => throw new NotImplementedException();
    internal static string? FindExecutable(string? configured) => throw new NotImplementedException();
    internal static bool IsExecutable(string path) => throw new NotImplementedException();
    internal static void Start(string executable, string host, int port, string nickname, string gameFolder)
        => throw new NotImplementedException();
}
