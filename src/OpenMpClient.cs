using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Fenvator.Launcher;

/// <summary>
/// The open.mp client (omp-launcher.exe) and the GTA process it starts.
/// </summary>
internal static class OpenMpClient
{
    private const string ExecutableName = "omp-launcher.exe";

    internal static bool IsGtaRunning()
    {
        Process[] processes = Process.GetProcessesByName("gta_sa");
        foreach (Process process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// The multiplayer client keeps the player's name per Windows user in HKCU\Software\SAMP,
    /// value PlayerName.
    /// </summary>
    internal static string? ReadInstalledNickname()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\SAMP");
        return key?.GetValue("PlayerName") is string { Length: > 0 } nickname ? nickname : null;
    }

    /// <summary>
    /// The client's installer puts it, for the current user, in %LOCALAPPDATA%\omp-launcher.
    /// </summary>
    internal static string? FindExecutable(string? configured)
    {
        if (configured is not null && IsExecutable(configured)) return configured;
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "omp-launcher", ExecutableName);
        return IsExecutable(installed) ? installed : null;
    }

    internal static bool IsExecutable(string path) =>
        string.Equals(Path.GetFileName(path), ExecutableName, StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    /// <summary>
    /// With host, port, name and game path all given, the client joins the server at once
    /// instead of showing its server list. The game path is the folder holding gta_sa.exe.
    /// </summary>
    internal static void Start(string executable, string host, int port, string nickname, string gameFolder)
    {
        ProcessStartInfo start = new(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable),
        };
        foreach (string argument in new[]
                 { "-h", host, "-p", port.ToString(CultureInfo.InvariantCulture), "-n", nickname, "-g", gameFolder })
            start.ArgumentList.Add(argument);
        using Process? _ = Process.Start(start);
    }
}
