/*
 * Runs the launcher's single window, switching among login, home, launching, settings, mods and
 * diagnostics pages; it signs the player in to an account service, restores or renews saved
 * sign-ins, and starts the multiplayer client either with a typed nickname or as a chosen
 * character. Each long-running job (status probe, account request, portrait download, mod catalog
 * or repair, launch) keeps its CancellationTokenSource in a field, and its continuation compares
 * that field with its own source so a superseded or cancelled job leaves the controls alone. The
 * lifetime source is cancelled when the window closes and is linked into most requests. A
 * five-second timer renews or expires the account session and retries remembered sign-ins.
 * UpdatePlayButton recomputes whether Play is allowed from all this shared state and is called
 * after most changes to it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fenvator.Launcher;

public partial class MainWindow : Window
{
    private const string DevblogAddress = "https://forum.example/blogs/entry/1-dev-devblog-1-patch-100/";
    /// <summary>
    /// Also compared against CharacterStatus in SetMaintenance, so that ending maintenance erases
    /// only this refusal text and not some other message shown there.
    /// </summary>
    private const string MaintenanceRefusal = "This server is in maintenance.";

    /// <summary>
    /// Opened through the shell by CreateForumAccount; in preview the button only shows a status
    /// line.
    /// </summary>
    private static readonly Uri ForumRegistration = new("https://forum.example/register/");

    private readonly App app = (App)Application.Current;
    private readonly LauncherPreferences preferences;
    private readonly string preferencesFile;
    private readonly string savedSessionFile;
    private readonly string persistentSignInFile;
    private readonly LauncherAccountClient? accountClient;
    /// <summary>
    /// Decoded skin portraits keyed by download address; ShowCharacterPortraitAsync empties the
    /// whole cache once it holds 24 entries rather than evicting one at a time.
    /// </summary>
    private readonly Dictionary<Uri, System.Windows.Media.Imaging.BitmapSource> portraits = [];
    /// <summary>
    /// Maintenance message per profile; the mere presence of a key blocks Play and refuses launches
    /// for that profile, and ResetAccountFlow clears every entry.
    /// </summary>
    private readonly Dictionary<ServerProfile, string> maintenanceNotices = [];
    /// <summary>
    /// Last mod catalog version seen per profile; it is read only by CopyDiagnostics, which falls
    /// back to "unavailable".
    /// </summary>
    private readonly Dictionary<ServerProfile, string> modVersions = [];
    /// <summary>
    /// Started after sign-in and by RetryRememberedSignIn; each tick runs CheckAccountExpiry, which
    /// itself decides from nextAccountRetry whether anything happens.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer accountExpiry = new()
    {
        Interval = TimeSpan.FromSeconds(5),
    };
    /// <summary>
    /// Cancelled only in the Closed handler. Account, mods and launch requests are linked to it,
    /// and continuations check it before touching controls that may no longer be shown.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Each request field below is null while its job is idle. A non-null value doubles as a busy
    /// flag: launchRequest and modsRequest make the updater refuse, and accountRequest disables
    /// Play and suppresses timer work.
    /// </summary>
    private CancellationTokenSource? statusRequest;
    private CancellationTokenSource? launchRequest;
    private CancellationTokenSource? accountRequest;
    private CancellationTokenSource? portraitRequest;
    private CancellationTokenSource? modsRequest;
    /// <summary>
    /// Profile whose catalog is on the Mods page; null until a catalog loads, and RepairMods and
    /// SaveMods do nothing for installed mods without it.
    /// </summary>
    private ServerProfile? modsProfile;
    /// <summary>
    /// Profiles the account may select; Live only until FinishSignInAsync replaces it.
    /// ProfileChanged ignores any selection outside this array.
    /// </summary>
    private ServerProfile[] permittedProfiles = [ServerProfile.Live];
    /// <summary>
    /// Profiles that allow direct character play; while empty, Play stays disabled outside preview
    /// and CharacterChanged explains why.
    /// </summary>
    private ServerProfile[] playableProfiles = [];
    private LauncherAccountClient.Session? accountSession;
    /// <summary>
    /// Timer ticks earlier than this time do nothing; MinValue lets the next tick act at once.
    /// </summary>
    private DateTimeOffset nextAccountRetry = DateTimeOffset.MinValue;
    /// <summary>
    /// Set when a saved sign-in could not be restored for a reason other than rejection, so the
    /// timer tries the restore again while the login page is shown.
    /// </summary>
    private bool retryRememberedSignIn;
    /// <summary>
    /// Either this relay or activeDirectGame marks a running character game; both keep Play
    /// disabled, and TrackGameAsync clears them when the game ends.
    /// </summary>
    private GameRelay? activeGameRelay;
    private bool activeDirectGame;
    /// <summary>
    /// Profile whose characters the picker currently holds. Play is enabled only while it equals
    /// profile, so switching servers disables Play until the new roster has loaded.
    /// </summary>
    private ServerProfile? rosterProfile;
    /// <summary>
    /// Last character whose game closed while its session was still valid; when that character is
    /// selected again on the same profile, the Play label becomes Reconnect.
    /// </summary>
    private (ServerProfile Profile, long CharacterId)? reconnectCharacter;
    private ServerProfile profile = ServerProfile.Live;
    private LauncherModOption[] modOptions = [];
    /// <summary>
    /// Chooses the page GoHome returns to and whether a profile change also refreshes the server
    /// status.
    /// </summary>
    private bool enteredHome;
    /// <summary>
    /// Short label of the latest connection outcome, shown in diagnostics; the value "Maintenance"
    /// lets SetMaintenance recognize its own refusal.
    /// </summary>
    private string connectionStage = "Ready";
    private string? openMpPath;
    /// <summary>
    /// False until the constructor finishes, so selection and check events raised while the
    /// controls are first filled are ignored by ProfileChanged and AppearanceChanged.
    /// </summary>
    private bool ready;
    private bool gtaFound;
    /// <summary>
    /// Both update flags keep Connect and Play disabled; updateRequired stays set until an update
    /// check reports that no update is needed.
    /// </summary>
    private bool checkingUpdate;
    private bool updateRequired;

    public MainWindow()
    {
        InitializeComponent();
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FENVATOR", "Launcher");
        // Preview mode reads and writes its own settings file, so choices made there do not change
        // the normal settings.
        preferencesFile = Path.Combine(appData, app.IsPreview ? "preview-settings.json" : "settings.json");
        savedSessionFile = Path.Combine(appData, "remembered-session.dat");
        persistentSignInFile = Path.Combine(appData, "stay-signed-in.dat");
        preferences = LauncherPreferences.Read(preferencesFile);
        // Runs while ready is still false, so any SelectionChanged this raises is ignored by
        // ProfileChanged.
        PopulateProfilePicker();
        LightOption.IsChecked = preferences.LightAppearance;
        DarkOption.IsChecked = !preferences.LightAppearance;
        app.SetTheme(preferences.LightAppearance);
        RefreshFolder();
        // May be null; ResetAccountFlow then disables sign-in and shows that the account service
        // is awaited.
        accountClient = LauncherAccountClient.ConfiguredClient();
        var clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
        FooterVersionText.Text = $"FENVATOR Launcher v{clientVersion}";

        if (app.IsPreview)
        {
            // Preview is a design surface only. Keep live clients and operating-system
            // actions disabled in both interface states.
            ConnectPanel.Visibility = Visibility.Collapsed;
            ChangeClientButton.Visibility = Visibility.Collapsed;
            LauncherUpdateSettings.Visibility = Visibility.Collapsed;
            UnpublishedMods.Visibility = Visibility.Collapsed;
            PreviewMods.Visibility = Visibility.Visible;
        }
        else
        {
            // A nickname saved in the preferences wins; otherwise the one read from the installed
            // client is offered.
            var savedNickname = preferences.Nickname ?? OpenMpClient.ReadInstalledNickname();
            NicknameInput.Text = savedNickname ?? "";
            RefreshClient();
            LauncherVersionText.Text = $"Launcher {clientVersion}";
        }

        ready = true;
        // Puts the window into its signed-out state after ready is set; it also clears any request
        // fields.
        ResetAccountFlow();
        accountExpiry.Tick += CheckAccountExpiry;
        // Each async handler runs only until its first await before the next one starts, so the
        // status probe, the update check and the sign-in restore overlap rather than run one after
        // another.
        Loaded += async (_, _) => await RefreshStatus();
        Loaded += async (_, _) => await StartLauncherUpdateAsync();
        Loaded += async (_, _) => await RestoreSavedSignInAsync();
        // While a relayed game is connected and the game is running, closing only minimizes the
        // window, because the Closed handler disposes the relay and would cut the game's
        // connection.
        Closing += (_, e) =>
        {
            if (activeGameRelay?.IsConnected == true && OpenMpClient.IsGtaRunning())
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
        };
        Closed += (_, _) =>
        {
            // statusRequest, portraitRequest and the relay are not tied to lifetime, so they are
            // stopped here explicitly before lifetime itself is cancelled.
            statusRequest?.Cancel();
            launchRequest?.Cancel();
            portraitRequest?.Cancel();
            modsRequest?.Cancel();
            activeGameRelay?.Dispose();
            accountExpiry.Stop();
            lifetime.Cancel();
        };
    }

    private async Task StartLauncherUpdateAsync()
    {
        if (app.IsPreview) return;
        // Matches exactly two startup arguments: one of the two update flags, then the directory
        // of the update that was just applied or rolled back.
        if (app.StartupArguments is ["--confirm-fenvator-launcher-update" or "--restored-fenvator-launcher-update", var updateDirectory])
        {
            var applied = app.StartupArguments[0] == "--confirm-fenvator-launcher-update";
            var notice = applied
                ? "Launcher update installed."
                : "The last working launcher was restored after an update failed to start.";
            // Connect stays blocked while the update is finished; the following check clears
            // updateRequired only if no further update is needed.
            updateRequired = true;
            ConnectButton.IsEnabled = false;
            CheckLauncherUpdateButton.IsEnabled = false;
            SetUpdateStatus(notice, true);
            await LauncherUpdater.FinishStartupAsync(updateDirectory, applied, lifetime.Token);
            // The window may have closed while the update was being finished; then no controls are
            // touched.
            if (lifetime.IsCancellationRequested) return;
            CheckLauncherUpdateButton.IsEnabled = true;
            await CheckLauncherUpdateAsync(notice);
        }
        else
        {
            await CheckLauncherUpdateAsync();
        }
    }

    private async void CheckLauncherUpdate(object sender, RoutedEventArgs e)
    {
        await CheckLauncherUpdateAsync();
    }

    /// <summary>
    /// Refuses to start while a launch or mod job is writing files or while the game runs, and does
    /// nothing while a check is already running or in preview; progress messages go to the same
    /// notices as the final result.
    /// </summary>
    private async Task CheckLauncherUpdateAsync(string? startupNotice = null)
    {
        if (checkingUpdate || app.IsPreview) return;
        if (launchRequest is not null || modsRequest is not null)
        {
            SetUpdateStatus("Wait for the current FENVATOR files check to finish before updating the launcher.",
                showHome: false);
            return;
        }
        if (OpenMpClient.IsGtaRunning())
        {
            SetUpdateStatus("Close GTA before installing a launcher update.", showHome: false);
            return;
        }
        checkingUpdate = true;
        CheckLauncherUpdateButton.IsEnabled = false;
        ConnectButton.IsEnabled = false;
        UpdatePlayButton();
        SetUpdateStatus(startupNotice ?? "Checking for launcher updates…", showHome: true);
        var progress = new Progress<string>(message => SetUpdateStatus(message, showHome: true));
        try
        {
            var result = await LauncherUpdater.CheckAsync(progress, lifetime.Token);
            updateRequired = result.Required;
            // When no update started and none is required, a startup notice (installed or
            // restored) stays on screen instead of the plain result; the banners show only when
            // there is something to report.
            SetUpdateStatus(result is { Started: false, Required: false } ? startupNotice ?? result.Status : result.Status,
                showHome: result.Started || result.Required || startupNotice is not null);
            // An update that has started ends the application.
            if (result.Started) app.Shutdown();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The launcher is closing; do not write to stopped controls.
        }
        finally
        {
            checkingUpdate = false;
            if (!lifetime.IsCancellationRequested)
            {
                CheckLauncherUpdateButton.IsEnabled = true;
                UpdatePlayButton();
                // Connect comes back only if no update is still required and no launch is running.
                ConnectButton.IsEnabled = !updateRequired && launchRequest is null;
            }
        }
    }

    /// <summary>
    /// Writes one message to the settings details and to the home and login banners; showHome
    /// decides whether both banners are visible.
    /// </summary>
    private void SetUpdateStatus(string message, bool showHome)
    {
        LauncherUpdateDetails.Text = message;
        LauncherUpdateNotice.Text = message;
        LauncherUpdateNotice.Visibility = showHome ? Visibility.Visible : Visibility.Collapsed;
        LoginUpdateNotice.Text = message;
        LoginUpdateNotice.Visibility = LauncherUpdateNotice.Visibility;
    }

    /// <summary>
    /// The server probe is started first and awaited last, so it runs at the same time as the
    /// profile-state read. Results are applied only while this request is still current and the
    /// selected profile has not changed.
    /// </summary>
    private async Task RefreshStatus()
    {
        var target = profile;
        ProfileTitle.Text = target.DisplayName;
        ConnectButton.Content = "Connect to " + target.Name;
        RenderMaintenance();

        if (app.IsPreview)
        {
            StatusText.Text = "Preview mode";
            return;
        }

        statusRequest?.Cancel();
        // A newer call cancels this source through statusRequest before replacing it; disposal
        // happens when this method returns.
        using var request = new CancellationTokenSource();
        statusRequest = request;

        var session = accountSession;
        CheckStatusButton.IsEnabled = false;
        // A known maintenance notice keeps its text instead of being replaced by a checking
        // message.
        if (!maintenanceNotices.ContainsKey(target))
            StatusText.Text = "Checking server status…";
        try
        {
            var statusCheck = ServerStatus.QueryAsync(target, request.Token);
            // Maintenance state is read only with a signed-in session; without one it stays null
            // and the known notices are left as they are.
            var state = session is null ? null : await ReadProfileStateAsync(session, target, request.Token);
            var status = await statusCheck;
            if (!request.IsCancellationRequested && statusRequest == request && profile == target)
            {
                // Do not replace a known maintenance notice with a transient probe miss.
                if (state is not null && accountSession == session)
                    SetMaintenance(target, state);
                // For example, "Online · 12 of 100 players · 45 ms"; a null probe result means the
                // server did not answer.
                StatusText.Text = status is null
                    ? "Server status unavailable"
                    : $"Online · {status.Value.Players} of {status.Value.MaximumPlayers} players · {status.Value.RoundTripMilliseconds} ms";
                RenderMaintenance();
            }
        }
        finally
        {
            // Only the current request resets the field and the button, so a newer probe keeps the
            // button disabled until it ends.
            if (statusRequest == request)
            {
                statusRequest = null;
                CheckStatusButton.IsEnabled = true;
            }
        }
    }

    private static async Task<LauncherProfileState?> ReadProfileStateAsync(
        LauncherAccountClient.Session session,
        ServerProfile target,
        CancellationToken token)
    {
        // Linked to the caller's token but capped at three seconds, so a slow account service
        // cannot hold up the status line.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
        request.CancelAfter(TimeSpan.FromSeconds(3));
        try { return await session.GetProfileStateAsync(target, request.Token); }
        // Maintenance is advisory. Do not let an interrupted account request
        // replace the connectivity status with an unrelated local error.
        catch (Exception error) when (IsAccountFailure(error) || error is OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Stores a maintenance message, using a default text when the service sent none. When
    /// maintenance ends for the selected profile and the last outcome was the maintenance refusal,
    /// the stage and the refusal texts are reset as well.
    /// </summary>
    private void SetMaintenance(ServerProfile target, LauncherProfileState state)
    {
        if (state.Maintenance)
        {
            maintenanceNotices[target] = string.IsNullOrWhiteSpace(state.Message)
                ? "The server is temporarily unavailable. Use Check again for an update."
                : state.Message;
        }
        else if (maintenanceNotices.Remove(target) && target == profile && connectionStage == "Maintenance")
        {
            connectionStage = "Ready";
            ConnectNotice.Text = "";
            if (CharacterStatus.Text == MaintenanceRefusal)
                CharacterStatus.Text = "";
        }
    }

    private void RenderMaintenance()
    {
        // Overrides the status line with "Maintenance" while a notice exists for the selected
        // profile; UpdatePlayButton follows because the notice blocks Play.
        if (maintenanceNotices.TryGetValue(profile, out var notice))
        {
            MaintenanceTitle.Text = profile.Name + " maintenance";
            MaintenanceMessage.Text = notice;
            MaintenanceCard.Visibility = Visibility.Visible;
            StatusText.Text = "Maintenance";
        }
        else
        {
            MaintenanceCard.Visibility = Visibility.Collapsed;
        }
        UpdatePlayButton();
    }

    private void RefreshFolder()
    {
        // Rechecks the stored folder on every call, so a folder changed or removed on disk is
        // noticed when Settings or Home opens.
        var result = GtaInstallation.Check(preferences.GtaFolder);
        gtaFound = result.Valid;
        GtaSetupCard.Visibility = gtaFound || app.IsPreview ? Visibility.Collapsed : Visibility.Visible;
        FolderDetails.Text = result.Message;
        SettingsGtaFolder.Text = preferences.GtaFolder;
        SettingsGtaFolder.Visibility = string.IsNullOrWhiteSpace(preferences.GtaFolder)
            ? Visibility.Collapsed : Visibility.Visible;
        SettingsGtaStatus.Text = result.Message;
    }

    private void BrowseGta(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose your GTA San Andreas folder",
        };
        if (Directory.Exists(preferences.GtaFolder)) dialog.InitialDirectory = preferences.GtaFolder;
        if (dialog.ShowDialog(this) != true) return;
        var result = GtaInstallation.Check(dialog.FolderName);
        // An invalid choice is reported but not saved, so the previous folder remains in use.
        if (!result.Valid)
        {
            FolderDetails.Text = result.Message;
            SettingsNotice.Text = result.Message;
            return;
        }
        preferences.GtaFolder = dialog.FolderName;
        RefreshFolder();
        SettingsNotice.Text = "";
        SavePreferences();
    }

    private async void ProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during construction, for the profile already selected, and for any profile the
        // account is not permitted to use.
        if (!ready || sender is not ComboBox { SelectedItem: ServerProfile selected } || profile == selected ||
            !permittedProfiles.Contains(selected)) return;
        profile = selected;
        ConnectNotice.Text = "";
        connectionStage = "Ready";
        StatusText.Text = "Checking server status…";
        RenderMaintenance();
        if (app.IsPreview) ShowPreviewRoster();
        else await ReloadCharactersAsync();
        if (enteredHome) await RefreshStatus();
    }

    private async void RefreshCharacters(object sender, RoutedEventArgs e)
    {
        // Passes the current character's id so the reloaded roster reselects the same character
        // when it still exists.
        await ReloadCharactersAsync(CharacterPicker.SelectedItem is LauncherCharacter selected
            ? selected.Id : null);
        if (enteredHome) await RefreshStatus();
    }

    private void PopulateProfilePicker()
    {
        // The picker is shown only when there is more than one profile to choose from.
        ProfilePicker.Visibility = permittedProfiles.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        // The list is replaced only when a different array is assigned, then the selection is set
        // to the current profile either way.
        if (!ReferenceEquals(ProfilePicker.ItemsSource, permittedProfiles))
            ProfilePicker.ItemsSource = permittedProfiles;
        ProfilePicker.SelectedItem = profile;
    }

    private void RefreshClient()
    {
        openMpPath = OpenMpClient.FindExecutable(preferences.OpenMpPath);
        ClientDetails.Text = openMpPath is null
            ? "Install the open.mp client or browse to its executable to connect."
            : "Multiplayer client ready.";
        // Browse and download are offered only while no client executable was found.
        ChooseClientButton.Visibility = openMpPath is null ? Visibility.Visible : Visibility.Collapsed;
        DownloadClientButton.Visibility = ChooseClientButton.Visibility;
    }

    private void BrowseOpenMp(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the installed open.mp launcher",
            Filter = "open.mp launcher (omp-launcher.exe)|omp-launcher.exe",
        };
        if (openMpPath is not null) dialog.InitialDirectory = Path.GetDirectoryName(openMpPath);
        if (dialog.ShowDialog(this) != true) return;
        // The dialog filter alone does not prove the file is the client, so the choice is checked
        // before it is saved.
        if (!OpenMpClient.IsExecutable(dialog.FileName))
        {
            SetConnectionNotice("Client setup", "Select the installed omp-launcher.exe file.");
            SettingsNotice.Text = ConnectNotice.Text;
            return;
        }
        preferences.OpenMpPath = dialog.FileName;
        RefreshClient();
        SetConnectionNotice("Ready", "open.mp client selected.");
        SettingsNotice.Text = ConnectNotice.Text;
        SavePreferences();
    }

    private void DownloadOpenMp(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the page to the default browser; if that fails, the notice
            // asks the player to open it manually.
            using var _ = Process.Start(new ProcessStartInfo("https://open.mp/downloads/launcher")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetConnectionNotice("Client setup", "Open https://open.mp/downloads/launcher in your browser.");
        }
    }

    private async void ConnectToSelectedServer(object sender, RoutedEventArgs e)
    {
        await LaunchGameAsync();
    }

    /// <summary>
    /// Polls once a second until the game exits or, for a relayed game, until the relay completes.
    /// A relay that ended under a running game is disposed and the player is told to exit, then the
    /// wait continues until the game closes. If the same session is still valid afterwards, the
    /// character is offered for reconnect.
    /// </summary>
    private async Task TrackGameAsync(GameRelay? relay, LauncherAccountClient.Session session,
        ServerProfile target, long characterId)
    {
        try
        {
            // With a null relay the condition relay?.Completion.IsCompleted != true is always
            // true, so a direct game is watched only by whether the game is running.
            while (OpenMpClient.IsGtaRunning() && relay?.Completion.IsCompleted != true)
                await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token);
            if (relay is not null && relay.Completion.IsCompleted && OpenMpClient.IsGtaRunning())
            {
                relay.Dispose();
                if (accountSession == session && IsSelectedCharacter(target, characterId))
                    SetConnectionNotice("Connection closed",
                        "The FENVATOR connection closed. Exit GTA to reconnect.");
                while (OpenMpClient.IsGtaRunning())
                    await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token);
            }
            if (accountSession == session && !session.HasExpired)
            {
                // Recorded even when another character is now selected; UpdatePlayButton shows
                // Reconnect only when this character is selected again.
                reconnectCharacter = (target, characterId);
                if (IsSelectedCharacter(target, characterId))
                    SetConnectionNotice("Game closed", "GTA closed. You can reconnect as this character.");
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The launcher is closing; do not update its controls.
        }
        finally
        {
            relay?.Dispose();
            if (relay is null) activeDirectGame = false;
            else if (ReferenceEquals(activeGameRelay, relay)) activeGameRelay = null;
            if (!lifetime.IsCancellationRequested)
                UpdatePlayButton();
        }
    }

    private void SetConnectionControls(bool enabled)
    {
        // Connect is enabled only when the caller allows it and no update check or required update
        // is pending.
        ConnectButton.IsEnabled = enabled && !checkingUpdate && !updateRequired;
        ProfilePicker.IsEnabled = enabled;
        SignOutButton.IsEnabled = enabled;
        ChooseClientButton.IsEnabled = enabled;
        ChangeClientButton.IsEnabled = enabled;
        UpdatePlayButton();
    }

    private void SetConnectionNotice(string stage, string notice)
    {
        // The stage is kept for diagnostics and lets SetMaintenance recognize the maintenance
        // refusal.
        connectionStage = stage;
        ConnectNotice.Text = notice;
        // The signed-in home needs one place to explain launch/account outcomes.
        if (accountSession is not null) CharacterStatus.Text = notice;
    }

    private void AppearanceChanged(object sender, RoutedEventArgs e)
    {
        // Ignored before ready so that setting the initial radio buttons does not save the
        // preferences or reapply the theme.
        if (!ready) return;
        preferences.LightAppearance = LightOption.IsChecked == true;
        app.SetTheme(preferences.LightAppearance);
        SavePreferences();
    }

    /// <summary>
    /// Returns the window to its signed-out state: it cancels account, portrait, mods and status
    /// requests, drops caches and per-account data, and restores the Live-only profile list.
    /// launchRequest and the active relay are not touched, so a game already running keeps going.
    /// </summary>
    private void ResetAccountFlow()
    {
        // Cancelling and then nulling accountRequest makes the running account continuation see a
        // different field value and stop without applying its result.
        accountRequest?.Cancel();
        portraitRequest?.Cancel();
        modsRequest?.Cancel();
        modsRequest = null;
        modsProfile = null;
        modOptions = [];
        modVersions.Clear();
        portraits.Clear();
        accountRequest = null;
        accountExpiry.Stop();
        nextAccountRetry = DateTimeOffset.MinValue;
        retryRememberedSignIn = false;
        accountSession = null;
        maintenanceNotices.Clear();
        MaintenanceCard.Visibility = Visibility.Collapsed;
        playableProfiles = [];
        rosterProfile = null;
        reconnectCharacter = null;
        HomeColumns.Visibility = Visibility.Collapsed;
        NewsCard.Visibility = Visibility.Collapsed;
        permittedProfiles = [ServerProfile.Live];
        profile = ServerProfile.Live;
        PopulateProfilePicker();
        statusRequest?.Cancel();
        CharacterPicker.ItemsSource = null;
        CharacterPicker.IsEnabled = true;
        CharacterRoster.Visibility = Visibility.Collapsed;
        RosterStatus.Visibility = Visibility.Collapsed;
        AccountFlowStatus.Text = "Play FENVATOR";
        ReturnToLoginButton.Visibility = app.IsPreview || accountClient is null
            ? Visibility.Collapsed : Visibility.Visible;
        SignedInName.Text = "";
        SignedInIdentity.Visibility = Visibility.Collapsed;
        SignInButton.Visibility = Visibility.Visible;
        SignInButton.IsEnabled = app.IsPreview || accountClient is not null;
        SignInButton.Content = app.IsPreview ? "Preview sign-in" : "_Sign in with FENVATOR";
        SignInForm.Visibility = app.IsPreview ? Visibility.Collapsed : Visibility.Visible;
        SignInForm.IsEnabled = true;
        ForumPasswordInput.Clear();
        // A remembered name is filled in only when it has 1 to 120 characters; a 130-character
        // value leaves the field empty and the remember box unchecked.
        ForumNameInput.Text = preferences.RememberedForumName is { Length: > 0 and <= 120 } rememberedName
            ? rememberedName : "";
        // Remember this PC starts checked exactly when a remembered name was filled in.
        RememberThisPcInput.IsChecked = ForumNameInput.Text.Length > 0;
        StaySignedInInput.IsChecked = false;
        CancelSignInButton.Visibility = Visibility.Collapsed;
        ContinueInGtaButton.Visibility = app.IsPreview ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = Visibility.Collapsed;
        RefreshCharactersButton.Visibility = Visibility.Collapsed;
        RefreshCharactersButton.IsEnabled = true;
        RosterRefreshNotice.Visibility = Visibility.Collapsed;
        ConnectPanel.Visibility = app.IsPreview ? Visibility.Collapsed : Visibility.Visible;
        LoginFlowStatus.Text = app.IsPreview
            ? "Preview mode uses a fictional account."
            : accountClient is null ? "Launcher sign-in is awaiting the account service." : "";
    }

    private void ForgetRememberedForumName(object sender, RoutedEventArgs e)
    {
        // Does nothing in preview or when no name is remembered, so no needless save happens.
        if (!ready || app.IsPreview || preferences.RememberedForumName is null) return;
        preferences.RememberedForumName = null;
        SavePreferences();
    }

    /// <summary>
    /// A Stay signed in record, holding a refresh token, takes precedence over the remembered
    /// session file, which is read only when no such record exists. A record marked as awaiting
    /// revocation is revoked instead of used. With a refresh token the session is renewed over the
    /// network; otherwise it is restored locally from the remembered data.
    /// </summary>
    private async Task RestoreSavedSignInAsync()
    {
        // Skipped while another account request runs, so a timer retry never overlaps a sign-in.
        if (app.IsPreview || accountClient is null || accountRequest is not null) return;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountRequest = request;
        LauncherSavedSession? persistent = null;
        try
        {
            retryRememberedSignIn = false;
            persistent = ReadPersistentSignIn();
            if (persistent is { RevocationPending: true })
            {
                // Finishes a revocation left pending earlier; the player then signs in fresh.
                await RevokePersistentSignInAsync(persistent, request.Token);
                return;
            }
            var remembered = persistent is null ? LauncherSavedSession.Read(savedSessionFile) : null;
            if (persistent is null && remembered is null) return;
            SetSignInBusy(true);
            LoginFlowStatus.Text = "Restoring your FENVATOR sign-in…";
            var session = persistent?.RefreshToken is { } refreshToken
                ? await accountClient.RenewSignInAsync(refreshToken, request.Token)
                : accountClient.Restore(remembered!);
            // A null session means the saved sign-in can no longer be used, so the remembered
            // session file is cleared.
            if (session is null)
            {
                ForgetSavedSignIn();
                LoginFlowStatus.Text = "Your launcher sign-in expired. Sign in again.";
                return;
            }
            // Cancel sign-in or a newer request may have replaced accountRequest during the await.
            if (accountRequest != request) return;
            await FinishSignInAsync(session, request);
        }
        catch (Exception error) when (IsAccountFailure(error) || error is OperationCanceledException)
        {
            if (accountRequest != request) return;
            // With a Stay signed in record, a 401 or 403 deletes it while other failures schedule
            // a retry in 30 seconds; a remembered session is deleted only on rejection.
            if (persistent is not null)
            {
                if (SessionRejected(error)) ForgetPersistentSignIn(persistent);
                else RetryRememberedSignIn();
            }
            else if (SessionRejected(error))
            {
                ForgetSavedSignIn();
            }
            LoginFlowStatus.Text = "Could not restore your sign-in. Sign in with your forum account.";
        }
        catch (CryptographicException)
        {
            // The saved data could not be decrypted, so the remembered session file is removed
            // rather than retried.
            if (accountRequest != request) return;
            ForgetSavedSignIn();
            LoginFlowStatus.Text = "Windows could not read your remembered sign-in.";
        }
        finally
        {
            // FinishSignInAsync leaves clearing to its caller, so the busy form is reset here only
            // for the request that is still current.
            if (accountRequest == request)
            {
                accountRequest = null;
                SetSignInBusy(false);
                UpdatePlayButton();
            }
        }
    }

    /// <summary>
    /// A record that cannot be decrypted or parsed, or whose refresh token fails IsRefreshToken, is
    /// deleted and treated as absent.
    /// </summary>
    private LauncherSavedSession? ReadPersistentSignIn()
    {
        try
        {
            var saved = LauncherSavedSession.Read(persistentSignInFile);
            if (saved is not null && !LauncherAccountClient.IsRefreshToken(saved.RefreshToken))
                throw new InvalidDataException("The saved Stay signed in credential is invalid.");
            return saved;
        }
        catch (Exception error) when (error is CryptographicException or System.Text.Json.JsonException
            or InvalidDataException)
        {
            LauncherSavedSession.Forget(persistentSignInFile);
            return null;
        }
    }

    /// <summary>
    /// Revokes in two phases: the stored record is first swapped for a copy marked
    /// RevocationPending, so a later start revokes it again if this attempt does not finish. If
    /// that swap fails, the token is revoked at once and the record removed. An exception from
    /// RevokeSignInAsync leaves the pending record on disk.
    /// </summary>
    private async Task RevokePersistentSignInAsync(LauncherSavedSession saved, CancellationToken token)
    {
        if (accountClient is null || saved.RefreshToken is not { } refreshToken) return;
        var pending = saved with { RevocationPending = true };
        if (!saved.RevocationPending)
        {
            try { LauncherSavedSession.ReplaceIfCurrent(persistentSignInFile, saved, pending); }
            catch (Exception error) when (IsAccountFailure(error) || error is CryptographicException)
            {
                await accountClient.RevokeSignInAsync(refreshToken, token);
                ForgetPersistentSignIn(saved);
                return;
            }
        }
        await accountClient.RevokeSignInAsync(refreshToken, token);
        // Removal is asked for against the pending copy, because that is what the swap above put
        // in the file.
        ForgetPersistentSignIn(pending);
    }

    private void ForgetPersistentSignIn(LauncherSavedSession saved)
    {
        // Failures are swallowed; a record left behind is retried or rejected the next time it is
        // read.
        try { LauncherSavedSession.ReplaceIfCurrent(persistentSignInFile, saved, null); }
        catch (Exception error) when (IsAccountFailure(error) || error is CryptographicException) { }
    }

    private async Task TryRevokePersistentSignInAsync(LauncherSavedSession saved)
    {
        // Capped at four seconds so sign-out does not wait long on the account service.
        using var request = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try { await RevokePersistentSignInAsync(saved, request.Token); }
        catch (Exception error) when (IsAccountFailure(error)
            || error is OperationCanceledException or CryptographicException)
        {
            // A failed revocation is retried by the timer only while the login page shows and the
            // window is open; the retry reads the pending record and revokes again.
            if (LoginPage.Visibility == Visibility.Visible && !lifetime.IsCancellationRequested)
                RetryRememberedSignIn();
        }
    }

    private void RetryRememberedSignIn()
    {
        retryRememberedSignIn = true;
        // The next timer tick at least 30 seconds from now performs the retry.
        nextAccountRetry = DateTimeOffset.UtcNow.AddSeconds(30);
        accountExpiry.Start();
    }

    /// <summary>
    /// Only 401 and 403 count as rejection; other HTTP failures are treated as temporary and
    /// retried.
    /// </summary>
    private static bool SessionRejected(Exception ex)
        => ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };

    private async void CheckAccountExpiry(object? sender, EventArgs e)
    {
        // Nothing happens while an account request runs, before the retry time, or once the window
        // is closing.
        if (accountRequest is not null || DateTimeOffset.UtcNow < nextAccountRetry
            || lifetime.IsCancellationRequested) return;
        if (accountSession is not { } session)
        {
            // Without a session, a pending restore is retried only on the login page and not while
            // the password box has keyboard focus, so a restore never starts while the player is
            // typing a password.
            if (retryRememberedSignIn && LoginPage.Visibility == Visibility.Visible
                && !ForumPasswordInput.IsKeyboardFocusWithin)
                await RestoreSavedSignInAsync();
            return;
        }
        // Renewal is checked before expiry, so a session that can still be renewed is not dropped.
        if (session.ShouldRenew)
        {
            await RenewActiveSessionAsync(session);
        }
        else if (session.HasExpired)
        {
            ReturnToLogin();
            LoginFlowStatus.Text = "Your launcher sign-in expired. Sign in again.";
        }
    }

    /// <summary>
    /// Works only for sessions holding a refresh token. The stored Stay signed in record must still
    /// hold the same token and must not be awaiting revocation; otherwise the session is ended. A
    /// renewed session replaces accountSession only if it is still the one that was renewed.
    /// </summary>
    private async Task RenewActiveSessionAsync(LauncherAccountClient.Session current)
    {
        if (accountClient is null || current.RefreshToken is not { } refreshToken) return;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountRequest = request;
        LauncherSavedSession? saved = null;
        try
        {
            saved = ReadPersistentSignIn();
            // A missing, pending or different record means this sign-in was removed or replaced
            // elsewhere, so the window signs out.
            if (saved is null || saved.RevocationPending || saved.RefreshToken != refreshToken)
            {
                ReturnToLogin();
                return;
            }
            var renewed = await accountClient.RenewSignInAsync(refreshToken, request.Token);
            if (accountRequest == request && accountSession == current)
            {
                accountSession = renewed;
                // Clears only the reconnecting message this method wrote, leaving other status
                // text alone.
                if (CharacterStatus.Text == "Reconnecting to your FENVATOR account…")
                    CharacterStatus.Text = "";
            }
        }
        catch (Exception error) when (IsAccountFailure(error)
            || error is OperationCanceledException or CryptographicException)
        {
            if (accountRequest != request) return;
            // On rejection the stored record and the session are dropped; any other failure
            // retries after 30 seconds and tells the player only once the old session has expired.
            if (SessionRejected(error))
            {
                if (saved is not null) ForgetPersistentSignIn(saved);
                ReturnToLogin();
                LoginFlowStatus.Text = "Your launcher session is no longer authorized. Sign in again.";
                return;
            }
            nextAccountRetry = DateTimeOffset.UtcNow.AddSeconds(30);
            if (current.HasExpired)
                CharacterStatus.Text = "Reconnecting to your FENVATOR account…";
        }
        finally
        {
            // ReturnToLogin resets accountRequest to null, so after a sign-out this finally step
            // is skipped.
            if (accountRequest == request)
            {
                accountRequest = null;
                UpdatePlayButton();
            }
        }
    }

    private void SetSignInBusy(bool busy)
    {
        SignInForm.IsEnabled = !busy;
        // The Sign in button stays hidden once a roster is shown, even after the form is no longer
        // busy.
        SignInButton.Visibility = busy || rosterProfile is not null ? Visibility.Collapsed : Visibility.Visible;
        CancelSignInButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns false when the remembered session file could not be deleted, so ReturnToLogin can
    /// report it; preview never touches the disk.
    /// </summary>
    private bool ForgetSavedSignIn()
    {
        if (app.IsPreview) return true;
        try
        {
            LauncherSavedSession.Forget(savedSessionFile);
            return true;
        }
        catch (Exception error) when (IsAccountFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Exception types treated as expected account or storage failures; any other exception
    /// propagates out of the callers' catch filters. InvalidOperationException is included, and
    /// some callers show its message directly.
    /// </summary>
    private static bool IsAccountFailure(Exception ex)
        => ex is HttpRequestException or System.Net.Sockets.SocketException or IOException
            or InvalidDataException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception
            or InvalidOperationException or UnauthorizedAccessException;

    private void CreateForumAccount(object sender, RoutedEventArgs e)
    {
        if (app.IsPreview)
        {
            LoginFlowStatus.Text = "Create account opens the FENVATOR forum registration page.";
            return;
        }
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(ForumRegistration.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            LoginFlowStatus.Text = "Could not open the forum. Open forum.example/register/ in your browser.";
        }
    }

    /// <summary>
    /// Plays without an account: the account state is reset and the home page opens with the
    /// nickname connect panel.
    /// </summary>
    private async void ContinueInGta(object sender, RoutedEventArgs e)
    {
        ResetAccountFlow();
        enteredHome = true;
        Show(HomePage);
        ConnectButton.Focus();
        await RefreshStatus();
    }

    /// <summary>
    /// Updates the window first, then ends the session on the service. A Stay signed in session is
    /// revoked through a record built in the same shape FinishSignInAsync saves; any other session
    /// is signed out with a four-second cap and its failures ignored.
    /// </summary>
    private async void ReturnToLogin(object sender, RoutedEventArgs e)
    {
        var previous = accountSession;
        ReturnToLogin();
        if (previous is null) return;
        if (previous.RefreshToken is { } refreshToken)
        {
            await TryRevokePersistentSignInAsync(new LauncherSavedSession(
                "", 0, refreshToken, RevocationPending: false));
        }
        else
        {
            using var request = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            try { await previous.SignOutAsync(request.Token); }
            catch (Exception error) when (IsAccountFailure(error) || error is OperationCanceledException) { }
        }
    }

    private void ReturnToLogin()
    {
        ResetAccountFlow();
        // A failed delete is reported but sign-out continues.
        if (!ForgetSavedSignIn())
            LoginFlowStatus.Text = "Windows could not clear the remembered sign-in on this PC.";
        enteredHome = false;
        Show(LoginPage);
        // Focus falls back to Create account when Sign in cannot take it, for example when it is
        // disabled because no account client exists.
        if (!SignInButton.Focus()) CreateAccountButton.Focus();
    }

    private void CancelSignIn(object sender, RoutedEventArgs e)
    {
        // ResetAccountFlow cancels and clears accountRequest, so the running sign-in or restore
        // sees the change after its await and stops.
        ResetAccountFlow();
        LoginFlowStatus.Text = "Sign-in cancelled.";
        SignInButton.Focus();
    }

    private void ShowPreviewRoster()
    {
        // Fictional characters for preview; the third is ineligible, to show the unavailable
        // state.
        SetCharacterRoster([
            new LauncherCharacter(1, "Maya Reed", true, 1, null),
            new LauncherCharacter(2, "Elias Vega", true, 7, null),
            new LauncherCharacter(3, "Jules Carter", false, 2, null),
        ], "preview player");
    }

    /// <summary>
    /// Shows the signed-in home for the current profile and fills the picker. The selection goes to
    /// selectedId when present, else to the first eligible character, else to the first character
    /// when none is eligible, else to nothing for an empty list.
    /// </summary>
    private void SetCharacterRoster(LauncherCharacter[] characters, string? displayName, long? selectedId = null)
    {
        rosterProfile = profile;
        SignInButton.Visibility = Visibility.Collapsed;
        ReturnToLoginButton.Visibility = Visibility.Collapsed;
        SignedInName.Text = displayName ?? "FENVATOR account";
        SignedInIdentity.Visibility = Visibility.Visible;
        SignOutButton.Visibility = Visibility.Visible;
        RefreshCharactersButton.Visibility = app.IsPreview ? Visibility.Collapsed : Visibility.Visible;
        AccountFlowStatus.Text = displayName is null ? "Welcome to FENVATOR" : "Welcome, " + displayName;
        ConnectPanel.Visibility = Visibility.Collapsed;
        HomeColumns.Visibility = Visibility.Visible;
        CharacterPicker.ItemsSource = characters;
        var eligible = Array.FindIndex(characters, character => character.Eligible);
        var selected = Array.FindIndex(characters, character => character.Id == selectedId);
        // With the preview roster and no id, eligible is 0 and Maya Reed is selected; with three
        // ineligible characters, index 0 is used; with an empty list, eligible is -1 and nothing
        // is selected.
        CharacterPicker.SelectedIndex = selected >= 0 ? selected : eligible < 0 && characters.Length > 0 ? 0 : eligible;
        CharacterRoster.Visibility = characters.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RosterStatus.Text = "No characters found for " + profile.Name + ".";
        RosterStatus.Visibility = characters.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePlayButton();
        enteredHome = true;
        Show(HomePage);
        UpdateDashboardLayout();
        // Keep the main window's primary action visible and give keyboard users a
        // predictable place to act after pressing Tab from the persistent header.
        if (characters.Length == 0) SignOutButton.Focus();
        else if (CharacterPicker.IsEnabled) CharacterPicker.Focus();
    }

    private async void CharacterChanged(object sender, SelectionChangedEventArgs e)
    {
        var character = CharacterPicker.SelectedItem as LauncherCharacter;
        UpdatePlayButton();
        SelectedCharacterName.Text = character?.DisplayName ?? "";
        // An ineligible character gets a profile-specific message; an eligible one on a profile
        // without direct play gets a waiting message; otherwise the status is cleared.
        CharacterStatus.Text = character is { Eligible: false }
            ? "This character is unavailable on " + profile.Name + "."
            : character is not null && !app.IsPreview && !playableProfiles.Contains(profile)
                ? "Direct character play is awaiting game server support."
                : "";
        await ShowCharacterPortraitAsync(character);
    }

    /// <summary>
    /// Each call cancels the previous download and hides the old portrait before loading, so a
    /// quick change of selection never shows the wrong skin.
    /// </summary>
    private async Task ShowCharacterPortraitAsync(LauncherCharacter? character)
    {
        portraitRequest?.Cancel();
        SkinPortrait.Source = null;
        SkinPortraitFrame.Visibility = Visibility.Hidden;
        PortraitStatus.Visibility = character is null ? Visibility.Collapsed : Visibility.Visible;
        if (character is null) return;
        var address = accountClient?.CharacterPortraitAddress(character);
        if (address is null)
        {
            PortraitStatus.Text = "Skin preview unavailable";
            return;
        }
        PortraitStatus.Text = "Loading skin preview…";
        using var request = new CancellationTokenSource();
        portraitRequest = request;
        try
        {
            if (!portraits.TryGetValue(address, out var portrait))
            {
                portrait = await LauncherAccountClient.DownloadCharacterPortraitAsync(address, request.Token);
                // The selection changed during the download, so nothing is cached or shown.
                if (request.IsCancellationRequested) return;
                // Failed downloads are not cached, so selecting the character later tries again.
                if (portrait is not null)
                {
                    if (portraits.Count >= 24) portraits.Clear();
                    portraits[address] = portrait;
                }
            }
            if (portrait is null)
            {
                PortraitStatus.Text = "Skin preview unavailable";
                return;
            }
            SkinPortrait.Source = portrait;
            SkinPortraitFrame.Visibility = Visibility.Visible;
            PortraitStatus.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(SkinPortrait, character.DisplayName + "’s saved skin");
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException
            or IOException or NotSupportedException or InvalidOperationException or ArgumentException
            or FormatException)
        {
            if (!request.IsCancellationRequested) PortraitStatus.Text = "Skin preview unavailable";
        }
        finally
        {
            // Only the current request clears the field, so a newer download keeps its own.
            if (ReferenceEquals(portraitRequest, request)) portraitRequest = null;
        }
    }

    private void ShowLaunchProgress(string message)
    {
        if (PauseLaunchDownloads.Visibility == Visibility.Visible)
            LaunchDescription.Text = message;
    }

    private void UpdatePlayButton()
    {
        var character = CharacterPicker.SelectedItem as LauncherCharacter;
        // Reconnect is shown only when the selected, eligible character matches the recorded one
        // on the same profile; otherwise the label is Play.
        var actionLabel = reconnectCharacter is { Profile: var reconnectProfile, CharacterId: var reconnectId }
            && character is { Eligible: true } && reconnectProfile == profile && reconnectId == character.Id
            ? "Reconnect" : "Play";
        // The content is replaced once by a TextBlock bound to the OnAccentBrush resource; later
        // calls only change its text.
        if (PlayCharacterButton.Content is not TextBlock playLabel)
        {
            playLabel = new TextBlock();
            playLabel.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
            PlayCharacterButton.Content = playLabel;
        }
        playLabel.Text = character is null ? actionLabel : actionLabel + " as " + character.DisplayName;
        // Preview needs only an eligible character on the shown roster. Otherwise Play also needs
        // a valid session, a profile with direct play, no account request or launch, no running
        // game, no update check or required update, and no maintenance notice.
        PlayCharacterButton.IsEnabled = character is { Eligible: true } && rosterProfile == profile
            && (app.IsPreview || accountSession is { } playSession && !playSession.HasExpired
                && playableProfiles.Contains(profile) && accountRequest is null && launchRequest is null
                && activeGameRelay is null && !activeDirectGame
                && !checkingUpdate && !updateRequired
                && !maintenanceNotices.ContainsKey(profile));
    }

    /// <summary>
    /// True only while that character is still selected on the roster of that same profile, so
    /// notices about an old game do not overwrite a different selection.
    /// </summary>
    private bool IsSelectedCharacter(ServerProfile target, long characterId)
        => profile == target && rosterProfile == target
            && CharacterPicker.SelectedItem is LauncherCharacter character && character.Id == characterId;

    private async void PlayCharacter(object sender, RoutedEventArgs e)
    {
        // Guards against the button being invoked with an ineligible or missing character.
        if (CharacterPicker.SelectedItem is not LauncherCharacter character || !character.Eligible) return;
        if (app.IsPreview)
            CharacterStatus.Text = "Preview selected " + character.DisplayName + ".";
        else
            await LaunchGameAsync(character);
    }

    private void HomeWidthChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateDashboardLayout();
    }

    /// <summary>
    /// Below 740 pixels of width the roster column collapses to zero and the rail, stage and news
    /// card stack in one column. At 700 pixels, for example, the portrait frame shrinks to 148 by
    /// 238 and the name font to 33.
    /// </summary>
    private void UpdateDashboardLayout()
    {
        var narrow = HomeColumns.ActualWidth < 740;
        RosterColumn.Width = new GridLength(narrow ? 0 : 252);
        Grid.SetColumn(CharacterRail, narrow ? 1 : 0);
        CharacterRail.Margin = narrow ? new Thickness(0, 0, 0, 14) : new Thickness(0, 0, 16, 0);
        Grid.SetRow(CharacterStage, narrow ? 1 : 0);
        Grid.SetRowSpan(CharacterStage, narrow ? 1 : 2);
        Grid.SetColumn(NewsCard, narrow ? 1 : 0);
        Grid.SetRow(NewsCard, narrow ? 2 : 1);
        NewsCard.Margin = narrow ? new Thickness(0, 14, 0, 0) : new Thickness(0, 12, 16, 0);
        // The news card is shown only once a roster has been loaded.
        NewsCard.Visibility = rosterProfile is null ? Visibility.Collapsed : Visibility.Visible;
        SkinPortraitFrame.Width = narrow ? 148 : 220;
        SkinPortraitFrame.Height = narrow ? 238 : 304;
        SelectedCharacterName.FontSize = narrow ? 33 : 44;
    }

    private void OpenDevblog(object sender, RoutedEventArgs e)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(DevblogAddress)
            {
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Only Win32Exception is handled here; the player is told the browser could not be
            // opened.
            MessageBox.Show(this, "Windows could not open the Devblog in your browser.", Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Opens the Mods page for the profile selected at the moment of the click. Preview reflects
    /// saved preferences on two fixed checkboxes. Otherwise any previous catalog job is cancelled,
    /// the page is cleared, and the catalog is loaded with the signed-in session; a null catalog
    /// means none was published, while an empty one means a published catalog without mods.
    /// </summary>
    private async void OpenMods(object sender, RoutedEventArgs e)
    {
        var target = profile;
        ModsProfileName.Text = target.Name + " profile";
        if (app.IsPreview)
        {
            var enabled = preferences.OptionalMods(target);
            NightLighting.IsChecked = enabled.Contains("night-lighting");
            AmbientAudio.IsChecked = enabled.Contains("ambient-audio");
            Show(ModsPage);
            return;
        }

        modsRequest?.Cancel();
        modsProfile = null;
        modOptions = [];
        PublishedMods.Visibility = Visibility.Collapsed;
        UnpublishedMods.Visibility = Visibility.Visible;
        PauseRepairButton.Visibility = Visibility.Collapsed;
        ModRepairStatus.Text = "";
        Show(ModsPage);
        if (accountSession is not { } session)
        {
            ModsCatalogNotice.Text = "Sign in to see mods for this server.";
            return;
        }
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        modsRequest = request;
        ModsCatalogNotice.Text = "Checking for published FENVATOR mods…";
        try
        {
            var catalog = await LauncherMods.LoadAsync(session, target,
                Path.GetDirectoryName(preferencesFile), request.Token);
            // A newer mods job or a save may have replaced modsRequest during the load.
            if (request.IsCancellationRequested || modsRequest != request) return;
            if (catalog is null)
            {
                ModsCatalogNotice.Text = "No FENVATOR mods have been published for " + target.Name + ".";
                return;
            }

            modsProfile = target;
            modVersions[target] = catalog.Version;
            ModsProfileName.Text = target.Name + " profile · Mod catalog " + catalog.Version;
            if (catalog.Mods.Length == 0)
            {
                ModsCatalogNotice.Text = "No FENVATOR mods are in the current " + target.Name + " catalog.";
                return;
            }
            // Required mods are always enabled; an optional mod is enabled when its id is in the
            // saved set for this profile.
            modOptions = catalog.Mods.Select(mod => new LauncherModOption(mod,
                mod.Required || preferences.OptionalMods(target).Contains(mod.Id))).ToArray();
            var required = modOptions.Where(option => option.Mod.Required).ToArray();
            var optional = modOptions.Where(option => !option.Mod.Required).ToArray();
            // Only optional options can change, so only they recompute the selected size when
            // toggled.
            foreach (var option in optional) option.PropertyChanged += (_, _) => RenderModSelection();
            RequiredModList.ItemsSource = required;
            OptionalModList.ItemsSource = optional;
            RequiredModsCard.Visibility = required.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            OptionalModsCard.Visibility = optional.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            RenderModSelection();
            UnpublishedMods.Visibility = Visibility.Collapsed;
            PublishedMods.Visibility = Visibility.Visible;
        }
        catch (Exception error) when (IsModFailure(error))
        {
            if (!request.IsCancellationRequested && modsRequest == request)
                ModsCatalogNotice.Text = "Could not verify the current FENVATOR mod catalog. Close this screen and try again.";
        }
        finally
        {
            if (modsRequest == request) modsRequest = null;
        }
    }

    private void EnableAllMods(object sender, RoutedEventArgs e)
    {
        SetOptionalMods(true);
    }

    private void DisableAllMods(object sender, RoutedEventArgs e)
    {
        SetOptionalMods(false);
    }

    /// <summary>
    /// Preview toggles its two fixed checkboxes; otherwise every optional option changes, and each
    /// change refreshes the selected size through its event.
    /// </summary>
    private void SetOptionalMods(bool enabled)
    {
        if (app.IsPreview)
        {
            NightLighting.IsChecked = enabled;
            AmbientAudio.IsChecked = enabled;
        }
        foreach (var option in modOptions.Where(option => !option.Mod.Required))
            option.Enabled = enabled;
    }

    private void RenderModSelection()
    {
        // Files are counted once per hash, so a file shared by two mods is not counted twice: mod
        // A with file x of 10 MB and mod B with x and a 5 MB file y give 15 MB.
        var bytes = modOptions.Where(option => option.Enabled).SelectMany(option => option.Mod.Files)
            .DistinctBy(file => file.Sha256).Sum(file => file.Bytes);
        SelectedModSize.Text = "Selected files · " + LauncherMods.DescribeSize(bytes);
        // Repair stays disabled while a repair is running, since Pause is visible only then.
        RepairModsButton.IsEnabled = bytes > 0 && PauseRepairButton.Visibility != Visibility.Visible;
    }

    /// <summary>
    /// Verifies and downloads the files of every enabled option, required ones included, for the
    /// catalog's profile. It runs only with a session, a loaded catalog and no other mods job, and
    /// is limited to eight minutes through the linked source.
    /// </summary>
    private async void RepairMods(object sender, RoutedEventArgs e)
    {
        if (accountSession is not { } session || modsProfile is not { } target || modsRequest is not null) return;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        request.CancelAfter(TimeSpan.FromMinutes(8));
        modsRequest = request;
        RepairModsButton.IsEnabled = false;
        PauseRepairButton.Visibility = Visibility.Visible;
        try
        {
            var optionalFiles = modOptions.Where(option => option.Enabled)
                .SelectMany(option => option.Mod.Files).ToArray();
            var progress = new Progress<string>(message =>
            {
                // Late progress reports from a replaced job are ignored.
                if (modsRequest == request) ModRepairStatus.Text = message;
            });
            await LauncherMods.PrepareAsync(session, target, Path.GetDirectoryName(preferencesFile), optionalFiles,
                progress, request.Token);
            if (modsRequest == request) ModRepairStatus.Text = "Selected FENVATOR files verified.";
        }
        catch (Exception error) when (IsModFailure(error))
        {
            if (modsRequest == request)
            {
                // Cancellation from Pause or from the eight-minute limit both show the paused
                // text; any other listed failure asks the player to try again.
                ModRepairStatus.Text = request.IsCancellationRequested
                    ? "Repair paused. Choose Repair FENVATOR files to continue."
                    : "Repair could not verify all files. Try again.";
            }
        }
        finally
        {
            if (modsRequest == request)
            {
                modsRequest = null;
                PauseRepairButton.Visibility = Visibility.Collapsed;
                RenderModSelection();
            }
        }
    }

    private static bool IsModFailure(Exception error)
    {
        return IsAccountFailure(error) || error is OperationCanceledException or
            CryptographicException or FormatException;
    }

    private void PauseModDownloads(object sender, RoutedEventArgs e)
    {
        // One handler serves both Pause buttons; the sender decides whether the launch or the mods
        // job is cancelled.
        if (ReferenceEquals(sender, PauseLaunchDownloads)) launchRequest?.Cancel();
        else modsRequest?.Cancel();
    }

    private void SaveMods(object sender, RoutedEventArgs e)
    {
        if (app.IsPreview)
        {
            var enabled = preferences.OptionalMods(profile);
            SetMod(enabled, "night-lighting", NightLighting.IsChecked == true);
            SetMod(enabled, "ambient-audio", AmbientAudio.IsChecked == true);
            SavePreferences();
        }
        else if (modsProfile is { } target)
        {
            // Edits the saved set for the catalog's profile in place from the optional options,
            // then writes the preferences; required mods are never stored.
            var enabled = preferences.OptionalMods(target);
            foreach (var option in modOptions.Where(option => !option.Mod.Required))
                SetMod(enabled, option.Mod.Id, option.Enabled);
            SavePreferences();
        }
        // Leaving the page also stops any catalog load or repair still running.
        modsRequest?.Cancel();
        modsRequest = null;
        Show(SettingsPage);
        ManageModsButton.Focus();
    }

    private static void SetMod(HashSet<string> enabled, string mod, bool value)
    {
        if (value) enabled.Add(mod);
        else enabled.Remove(mod);
    }

    private void CopyDiagnostics(object sender, RoutedEventArgs e)
    {
        var launcherVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Builds the text only; ConfirmCopy puts it on the clipboard. The stage line shows "GTA
        // setup" whenever the folder check failed, whatever the last connection stage was.
        DiagnosticsText.Text = string.Join(Environment.NewLine,
            $"Launcher: {launcherVersion}",
            "Server profile: " + profile.DisplayName,
            "Server check: " + StatusText.Text,
            "GTA folder check: " + (gtaFound ? "Classic files found" : "Setup needed"),
            "Mod catalog: " + modVersions.GetValueOrDefault(profile, "unavailable"),
            "Stage: " + (gtaFound ? connectionStage : "GTA setup"));
        DiagnosticsNotice.Text = "";
        Show(DiagnosticsPage);
    }

    private void ConfirmCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, so the
        // player is asked to retry.
        try { Clipboard.SetText(DiagnosticsText.Text); DiagnosticsNotice.Text = "Diagnostics copied."; }
        catch (System.Runtime.InteropServices.ExternalException) { DiagnosticsNotice.Text = "Clipboard unavailable. Try again."; }
    }

    private void SavePreferences()
    {
        // A failed save leaves the in-memory preferences changed; the error is shown on Settings,
        // the setup card and, when Home is visible, the connect notice.
        try { preferences.Save(preferencesFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SettingsNotice.Text = "Settings could not be saved. Check access to your Windows user folder.";
            FolderDetails.Text = "Settings could not be saved. Check access to your Windows user folder.";
            if (HomePage.Visibility == Visibility.Visible)
                ConnectNotice.Text = "Settings could not be saved. Check access to your Windows user folder.";
        }
    }

    private async void CheckStatus(object sender, RoutedEventArgs e)
    {
        await RefreshStatus();
    }

    private void MinimizeLauncher(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ToggleLauncherSize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseLauncher(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        RefreshFolder();
        Show(SettingsPage);
        if (preferences.LightAppearance) LightOption.Focus();
        else DarkOption.Focus();
    }

    private void GoHome(object sender, RoutedEventArgs e)
    {
        RefreshFolder();
        // Returns to the launching page while a launch runs, otherwise to home once it has been
        // entered, otherwise to login.
        Show(launchRequest is not null ? LaunchingPage : enteredHome ? HomePage : LoginPage);
        SettingsButton.Focus();
    }

    /// <summary>
    /// Exactly one page is left visible: the one passed in.
    /// </summary>
    private void Show(FrameworkElement active)
    {
        LoginPage.Visibility = active == LoginPage ? Visibility.Visible : Visibility.Collapsed;
        HomePage.Visibility = active == HomePage ? Visibility.Visible : Visibility.Collapsed;
        LaunchingPage.Visibility = active == LaunchingPage ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = active == SettingsPage ? Visibility.Visible : Visibility.Collapsed;
        ModsPage.Visibility = active == ModsPage ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPage.Visibility = active == DiagnosticsPage ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SignInWithForum(object sender, RoutedEventArgs e)
    {
        if (app.IsPreview)
        {
            // The fictional account may pick Test only when --show-test asked for it.
            permittedProfiles = app.ShowTest ? [ServerProfile.Live, ServerProfile.Test] : [ServerProfile.Live];
            PopulateProfilePicker();
            ShowPreviewRoster();
            await RefreshStatus();
            return;
        }
        // Ignored without an account client or while another account request is running.
        if (accountClient is null || accountRequest is not null) return;
        var forumName = ForumNameInput.Text.Trim();
        var password = ForumPasswordInput.Password;
        if (forumName.Length == 0 || password.Length == 0)
        {
            LoginFlowStatus.Text = "Enter your forum name and password.";
            return;
        }
        // Read before the first await, so the choice is fixed for this attempt.
        var staySignedIn = StaySignedInInput.IsChecked == true;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountRequest = request;
        SetSignInBusy(true);
        LoginFlowStatus.Text = "Signing in…";
        try
        {
            // The availability check refuses Stay signed in before the password is sent when the
            // service cannot keep it.
            await accountClient.CheckAvailableAsync(request.Token, requireStaySignedIn: staySignedIn);
            // Sign-in returns a session; FinishSignInAsync reads the account data and applies it.
            var session = await accountClient.SignInAsync(forumName, password, request.Token, staySignedIn);
            // Cancel or a newer account request replaces accountRequest during the awaits.
            if (accountRequest != request) return;
            // The forum name is remembered or forgotten only after sign-in succeeded.
            preferences.RememberedForumName = RememberThisPcInput.IsChecked == true ? forumName : null;
            SavePreferences();
            await FinishSignInAsync(session, request);
        }
        catch (Exception error) when (IsAccountFailure(error) || error is OperationCanceledException)
        {
            if (accountRequest != request) return;
            // The service's own refusals (no launcher sign-in, no Stay signed in) carry their reason.
            LoginFlowStatus.Text = SessionRejected(error) ? "The forum name or password is incorrect."
                : error is InvalidOperationException or InvalidDataException ? error.Message
                : "Could not reach the FENVATOR account service. Try again.";
        }
        finally
        {
            if (accountRequest == request)
            {
                accountRequest = null;
                SetSignInBusy(false);
                UpdatePlayButton();
            }
        }
    }

    /// <summary>
    /// The caller owns request and clears accountRequest. Everything is read before any of it is
    /// applied, so a failure leaves the window signed out.
    /// </summary>
    private async Task FinishSignInAsync(LauncherAccountClient.Session session, CancellationTokenSource request)
    {
        // A restored session carries no display name, so it is read from the account.
        var displayName = session.DisplayName ?? await session.GetDisplayNameAsync(request.Token);
        // Profiles, playable profiles and characters are all fetched before any field changes;
        // characters are loaded for whichever profile is selected at this moment.
        var profiles = await session.GetProfilesAsync(request.Token);
        var playable = await session.GetPlayableProfilesAsync(request.Token);
        var characters = await session.GetCharactersAsync(profile, request.Token);
        // A cancel or newer request during these awaits leaves the window signed out.
        if (accountRequest != request) return;
        accountSession = session;
        permittedProfiles = profiles;
        playableProfiles = playable;
        PopulateProfilePicker();
        SetCharacterRoster(characters, displayName);
        // Stay signed in saves only the refresh token; other sessions are captured to the
        // remembered file. Failing to save keeps the player signed in and only reports it.
        try
        {
            // The Stay signed in record holds only the refresh token, in the exact form that
            // ReturnToLogin builds when it revokes it.
            if (session.RefreshToken is { } refreshToken)
                new LauncherSavedSession("", 0, refreshToken).Save(persistentSignInFile);
            else
                session.Capture().Save(savedSessionFile);
        }
        catch (Exception error) when (IsAccountFailure(error) || error is CryptographicException)
        {
            CharacterStatus.Text = "Signed in, but Windows could not remember the sign-in on this PC.";
        }
        // Starts the timer that renews or expires the session and retries restores.
        accountExpiry.Start();
        await RefreshStatus();
    }

    private async Task ReloadCharactersAsync(long? selectedId = null)
    {
        // Does nothing while signed out; the profile is captured so a later switch cannot mix
        // rosters.
        if (accountSession is not { } session) return;
        var target = profile;
        // A newer reload replaces an older one. A renewal cancelled here is retried by the timer,
        // because the session still asks for it.
        accountRequest?.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        accountRequest = request;
        RefreshCharactersButton.IsEnabled = false;
        // The picker is locked while loading so the selection cannot change under the reload.
        CharacterPicker.IsEnabled = false;
        RosterRefreshNotice.Visibility = Visibility.Visible;
        UpdatePlayButton();
        try
        {
            var characters = await session.GetCharactersAsync(target, request.Token);
            if (accountRequest != request) return;
            // FinishSignInAsync always shows the account's display name, so it is kept from there.
            SetCharacterRoster(characters, SignedInName.Text, selectedId);
        }
        catch (Exception error) when (IsAccountFailure(error) || error is OperationCanceledException)
        {
            if (accountRequest != request) return;
            // A rejected session signs out; any other failure keeps the old roster and explains,
            // showing the service's message for InvalidOperationException.
            if (SessionRejected(error))
            {
                ReturnToLogin();
                LoginFlowStatus.Text = "Your launcher session is no longer authorized. Sign in again.";
                return;
            }
            CharacterStatus.Text = error is InvalidOperationException ? error.Message
                : "Could not load your " + target.Name + " characters. Use Refresh to try again.";
        }
        finally
        {
            if (accountRequest == request)
            {
                accountRequest = null;
                RefreshCharactersButton.IsEnabled = true;
                CharacterPicker.IsEnabled = true;
                RosterRefreshNotice.Visibility = Visibility.Collapsed;
                UpdatePlayButton();
            }
        }
    }

    /// <summary>
    /// Either connects with a typed nickname (no character) or plays as a character. Character play
    /// holds a launch lock, loads and prepares the mod files, then asks for a direct join; failing
    /// that, it prepares a separate game copy, gets a join ticket and opens a local relay, and
    /// starts the client against it. The failure and paused texts change as each stage starts, so
    /// the catch reports the stage that was running. Afterwards a started character game is tracked
    /// until it ends.
    /// </summary>
    private async Task LaunchGameAsync(LauncherCharacter? character = null)
    {
        var target = profile;
        // Captured so TrackGameAsync can tell a later sign-out or switch from this session.
        var session = accountSession;
        // Refuses a second launch, and character play without a session.
        if (launchRequest is not null || character is not null && session is null) return;
        var gtaFolder = preferences.GtaFolder ?? "";
        var gta = GtaInstallation.Check(gtaFolder);
        var nickname = NicknameInput.Text.Trim();
        (string Stage, string Notice)? refusal = !gta.Valid ? ("GTA setup", gta.Message)
            : openMpPath is null ? ("Client setup", "Install the open.mp client or choose it in Settings to connect.")
            : character is null && nickname.Length == 0 ? ("Nickname", "Type a nickname to connect.")
            : maintenanceNotices.ContainsKey(target) ? ("Maintenance", MaintenanceRefusal)
            : null;
        if (refusal is { } refused)
        {
            SetConnectionNotice(refused.Stage, refused.Notice);
            return;
        }
        var client = openMpPath!;
        if (character is null)
        {
            // Only a nickname connect saves the typed nickname.
            preferences.Nickname = nickname;
            SavePreferences();
        }
        // The endpoint for the target profile supplies the real server host and port, used by
        // nickname connects and direct joins.
        var endpoint = ConnectionAddress.Endpoints[target];
        // A named server is handed to the client by its name, an IP setting by its address.
        var host = endpoint.Address == IPAddress.None ? ConnectionAddress.UnresolvedName : endpoint.Address.ToString();
        var storage = Path.GetDirectoryName(preferencesFile)!;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        launchRequest = request;
        // Connection controls stay disabled until the finally step re-enables them.
        SetConnectionControls(false);
        Show(LaunchingPage);
        GameRelay? relay = null;
        var started = false;
        var failure = "The open.mp client could not be started.";
        var pausedNotice = "FENVATOR file download paused. Choose Play to continue.";
        try
        {
            if (character is not null && session is not null)
            {
                failure = "Another FENVATOR launch is still running. Wait for it to finish.";
                // If taking the lock throws, the failure text set just before tells the player
                // another launch is running; the lock is held until the character block ends,
                // including the waits below.
                using var launchLock = GtaInstallation.LockLaunch(storage);
                failure = "Could not verify the FENVATOR files. Try again.";
                LaunchDescription.Text = "Checking FENVATOR files…";
                var catalog = await LauncherMods.LoadAsync(session, target, storage, request.Token);
                // Progress reaches the page only while Pause shows, so late reports never replace
                // the next stage's text.
                PauseLaunchDownloads.Visibility = Visibility.Visible;
                // A null catalog means no published mods, so no files are selected for
                // preparation.
                var mods = await LauncherMods.PrepareAsync(session, target, storage,
                    catalog?.SelectedFiles(preferences.OptionalMods(target)) ?? [],
                    new Progress<string>(ShowLaunchProgress), request.Token);
                PauseLaunchDownloads.Visibility = Visibility.Collapsed;
                // Pause shows again for the waits for the game, which end on their own only when it arrives.
                pausedNotice = "The launch was stopped. Choose Play to start again.";
                failure = "Could not join FENVATOR as " + character.DisplayName + ". Try again.";
                LaunchDescription.Text = "Joining FENVATOR…";
                // A null result means direct join is not available, and the relay path below is
                // used instead.
                var direct = await session.TryRequestDirectJoinAsync(target, character.Id, request.Token);
                if (direct is not null)
                {
                    OpenMpClient.Start(client, host, endpoint.Port, direct.Nickname, gtaFolder);
                    // Setting both together keeps Play disabled and tells TrackGameAsync, through
                    // the null relay, to watch only the game process.
                    started = activeDirectGame = true;
                    LaunchDescription.Text = "Waiting for " + character.DisplayName + " to spawn…";
                    PauseLaunchDownloads.Visibility = Visibility.Visible;
                    // This wait is cancelled by Pause, which then shows the stopped text.
                    await session.WaitForDirectSpawnAsync(direct, request.Token);
                }
                else
                {
                    LaunchDescription.Text = "Preparing your FENVATOR copy of GTA…";
                    // The copy comes before the ticket: a first copy takes longer than a ticket's
                    // 60-second lifetime.
                    var (folder, message, _) = await GtaInstallation.PrepareFenvatorGameAsync(
                        gtaFolder, storage, target, request.Token, mods);
                    // A null folder means the copy could not be prepared; the message explains why
                    // and the finally step still restores the controls.
                    if (folder is null)
                    {
                        SetConnectionNotice("GTA setup", message);
                        return;
                    }
                    LaunchDescription.Text = message;
                    var ticket = await session.RequestJoinAsync(target, character.Id, request.Token);
                    // Stored in the field at once so Play stays disabled while the relay exists.
                    relay = activeGameRelay = await session.ConnectToGameAsync(target, ticket, folder, request.Token);
                    // The client connects to the local relay on the profile's port, using the
                    // loopback address and the prepared game copy.
                    OpenMpClient.Start(client, "127.0.0.1", target.Port, character.Name, folder);
                    started = true;
                    // TrackGameAsync ends at once while GTA is not running yet, so the launch waits
                    // for the client to start it.
                    // Only the supported chat client names the FENVATOR connection; others show the
                    // relay's local address, which is told here so it is not mistaken for a fault.
                    LaunchDescription.Text = "Waiting for GTA San Andreas to start…" +
                        (GtaInstallation.SupportsConnectionLabel(folder) ? ""
                            : $" GTA will list the server as 127.0.0.1:{target.Port}, the launcher's connection to FENVATOR.");
                    PauseLaunchDownloads.Visibility = Visibility.Visible;
                    // Ends when the game process appears or the relay completes, checking once a
                    // second; Pause cancels the delay.
                    while (!OpenMpClient.IsGtaRunning() && !relay.Completion.IsCompleted)
                        await Task.Delay(TimeSpan.FromSeconds(1), request.Token);
                }
                SetConnectionNotice("Playing", "Playing as " + character.DisplayName + ".");
            }
            else
            {
                LaunchDescription.Text = "Starting the open.mp client…";
                // Nickname connects start the client against the real server and are not tracked
                // afterwards.
                OpenMpClient.Start(client, host, endpoint.Port, nickname, gtaFolder);
                started = true;
                SetConnectionNotice("Client started", "The open.mp client is joining " + target.DisplayName + ".");
            }
        }
        catch (Exception error) when (IsModFailure(error))
        {
            // Only Pause cancels the launch itself; a closing window leaves the controls alone.
            if (!lifetime.IsCancellationRequested)
                SetConnectionNotice("Launch stopped", request.IsCancellationRequested ? pausedNotice : failure);
        }
        finally
        {
            // Cleared on every path, including refusals after the copy step and failures.
            launchRequest = null;
            PauseLaunchDownloads.Visibility = Visibility.Collapsed;
            // A relay opened for a client that never started is disposed here so it does not keep
            // Play disabled.
            if (!started && relay is not null)
            {
                relay.Dispose();
                activeGameRelay = null;
            }
            if (!lifetime.IsCancellationRequested)
            {
                SetConnectionControls(true);
                // Returns to home only if the player is still on the launching page, so a page
                // opened meanwhile stays shown.
                if (LaunchingPage.Visibility == Visibility.Visible) Show(HomePage);
            }
        }
        // Only character launches that started the client are tracked, and only while the window
        // stays open.
        if (started && character is not null && session is not null && !lifetime.IsCancellationRequested)
            await TrackGameAsync(relay, session, target, character.Id);
    }
}
