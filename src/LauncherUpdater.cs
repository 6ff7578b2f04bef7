namespace Fenvator.Launcher;

internal sealed record LauncherUpdateCheck(bool Started, bool Required, string Status);

internal static class LauncherUpdater
{
    internal static Task ApplyAsync(string[] args) => throw new NotImplementedException();
    internal static Task FinishStartupAsync(string updateDirectory, bool applied, CancellationToken token)
        => throw new NotImplementedException();
    internal static Task<LauncherUpdateCheck> CheckAsync(IProgress<string> progress, CancellationToken token)
        => throw new NotImplementedException();
}
