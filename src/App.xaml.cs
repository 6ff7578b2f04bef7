/*
 * Starts the launcher in one of two modes. If the first argument is the update flag, it passes all
 * arguments to the updater, waits for it and exits without opening a window. Otherwise it records
 * the preview and test flags, loads the dark palette into application resources and shows the main
 * window. Calling SetTheme again swaps every brush key between its light and dark values.
 */
using System.Windows;
using System.Windows.Media;

namespace Fenvator.Launcher;

public partial class App : System.Windows.Application
{
    internal bool IsPreview { get; private set; }
    internal bool ShowTest { get; private set; }
    internal string[] StartupArguments { get; private set; } = Array.Empty<string>();

    protected override async void OnStartup(StartupEventArgs e)
    {
        StartupArguments = e.Args;
        if (e.Args.Length > 0 && e.Args[0] == "--apply-fenvator-launcher-update")
        {
            // With this mode, closing windows does not end the app; only the Shutdown call after
            // the await does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await LauncherUpdater.ApplyAsync(e.Args);
            Shutdown();
            return;
        }

        IsPreview = e.Args.Contains("--preview", StringComparer.Ordinal);
        // ShowTest is true only when --preview is also present. Both flags must match exactly,
        // with case, but can appear in any position.
        ShowTest = IsPreview && e.Args.Contains("--show-test", StringComparer.Ordinal);
        SetTheme(false);
        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    internal void SetTheme(bool light)
    {
        SetBrush("WindowBrush", light ? "#F7F2F4" : "#10121C");
        SetBrush("SurfaceBrush", light ? "#FFFFFF" : "#1C1F30");
        SetBrush("SelectionBrush", light ? "#F1E3F5" : "#392841");
        SetBrush("BorderBrush", light ? "#C9BACD" : "#4D5269");
        SetBrush("TextBrush", light ? "#241C2A" : "#F6F1F7");
        SetBrush("MutedBrush", light ? "#5F5266" : "#C5BED0");
        SetBrush("AccentBrush", light ? "#793586" : "#C778D6");
        SetBrush("OnAccentBrush", light ? "#FFFFFF" : "#221225");
        SetBrush("FocusBrush", light ? "#201325" : "#FFFFFF");
        SetBrush("SignOutFillBrush", light ? "#792A3B" : "#4E202C");
        SetBrush("SignOutBorderBrush", light ? "#792A3B" : "#A65769");
        SetBrush("SignOutHoverBrush", light ? "#8E3448" : "#68283A");
    }

    private void SetBrush(string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush is read-only, so the theme changes by replacing the resource entry rather
        // than by editing the brush.
        brush.Freeze();
        Resources[key] = brush;
    }
}
