/*
 * Drives a launcher window that, for the owner window's active environment, refreshes server
 * routing, connects, loads a background image, auto-logs in or lets the user log in or register,
 * and then launches the game. Three views (logged out, main, settings) are swapped by toggling
 * their visibility, and a busy overlay covers the long async steps. Most of the work goes through
 * one SptLauncherService instance, and its CurrentLogin decides which view is shown. The owner
 * window gates game starts, runs the pre-launch checks and shares the minimize preference.
 * Resizing is held to a 16:9 area plus 30 extra pixels of height, and labels come from a small
 * per-language table.
 */
using SPTModManager.Models;
using SPTModManager.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace SPTModManager;

public sealed partial class SPTLauncherWindow : Window
{
    /// <summary>
    /// UI strings keyed by language name, which is matched case-insensitively. Every table has the
    /// same keys, and T falls back to English and then to the key itself when a language or key is
    /// missing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Translations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["English"] = new Dictionary<string, string>
            {
                ["settings"]="Settings",["back"]="Back",["start_game"]="Start Game",["logout"]="Logout",
                ["login_register"]="Login / Register",["delete_profile"]="Delete Profile",
                ["wipe_on_start"]="Wipe Profile on Game Start",
                ["minimize_on_launch"]="Minimize EVRIVO and Launcher When the Game Starts",["active_mods"]="Active Server Mods",["next_level"]="Next Level In",
                ["clear_settings"]="Clear Game Settings",["clean_temp"]="Clean Temp Files",["copy_logs"]="Copy Logs To Clipboard",
                ["default_language"]="Default Language",["server_address"]="Server Address",["game_path"]="SPT Game Path",
                ["save"]="Save",["open_folder"]="Open Folder",["connecting"]="Connecting to SPT server…",["ready"]="Ready"
            },
            ["Deutsch"] = new Dictionary<string, string>
            {
                ["settings"]="Einstellungen",["back"]="Zurück",["start_game"]="Spiel starten",["logout"]="Abmelden",
                ["login_register"]="Anmelden / Registrieren",["delete_profile"]="Profil löschen",
                ["wipe_on_start"]="Profil beim Spielstart zurücksetzen",
                ["minimize_on_launch"]="EVRIVO beim Spielstart minimieren",["active_mods"]="Aktive Server-Mods",["next_level"]="Nächste Stufe in",
                ["clear_settings"]="Spieleinstellungen löschen",["clean_temp"]="Temporäre Dateien löschen",["copy_logs"]="Protokolle kopieren",
                ["default_language"]="Standardsprache",["server_address"]="Serveradresse",["game_path"]="SPT-Spielpfad",
                ["save"]="Speichern",["open_folder"]="Ordner öffnen",["connecting"]="Verbindung zum SPT-Server…",["ready"]="Bereit"
            },
            ["Español"] = new Dictionary<string, string>
            {
                ["settings"]="Configuración",["back"]="Atrás",["start_game"]="Iniciar juego",["logout"]="Cerrar sesión",
                ["login_register"]="Entrar / Registrar",["delete_profile"]="Eliminar perfil",
                ["wipe_on_start"]="Borrar perfil al iniciar el juego",
                ["minimize_on_launch"]="Minimizar EVRIVO al iniciar el juego",["active_mods"]="Mods activos del servidor",["next_level"]="Siguiente nivel en",
                ["clear_settings"]="Borrar configuración del juego",["clean_temp"]="Limpiar archivos temporales",["copy_logs"]="Copiar registros",
                ["default_language"]="Idioma predeterminado",["server_address"]="Dirección del servidor",["game_path"]="Ruta del juego SPT",
                ["save"]="Guardar",["open_folder"]="Abrir carpeta",["connecting"]="Conectando al servidor SPT…",["ready"]="Listo"
            },
            ["Français"] = new Dictionary<string, string>
            {
                ["settings"]="Paramètres",["back"]="Retour",["start_game"]="Démarrer le jeu",["logout"]="Déconnexion",
                ["login_register"]="Connexion / Inscription",["delete_profile"]="Supprimer le profil",
                ["wipe_on_start"]="Réinitialiser le profil au démarrage",
                ["minimize_on_launch"]="Réduire EVRIVO au démarrage du jeu",["active_mods"]="Mods serveur actifs",["next_level"]="Niveau suivant dans",
                ["clear_settings"]="Effacer les paramètres du jeu",["clean_temp"]="Nettoyer les fichiers temporaires",["copy_logs"]="Copier les journaux",
                ["default_language"]="Langue par défaut",["server_address"]="Adresse du serveur",["game_path"]="Chemin du jeu SPT",
                ["save"]="Enregistrer",["open_folder"]="Ouvrir le dossier",["connecting"]="Connexion au serveur SPT…",["ready"]="Prêt"
            },
            ["Polski"] = new Dictionary<string, string>
            {
                ["settings"]="Ustawienia",["back"]="Wstecz",["start_game"]="Uruchom grę",["logout"]="Wyloguj",
                ["login_register"]="Zaloguj / Zarejestruj",["delete_profile"]="Usuń profil",
                ["wipe_on_start"]="Wyczyść profil przy uruchomieniu gry",
                ["minimize_on_launch"]="Minimalizuj EVRIVO przy uruchamianiu gry",["active_mods"]="Aktywne mody serwera",["next_level"]="Następny poziom za",
                ["clear_settings"]="Wyczyść ustawienia gry",["clean_temp"]="Wyczyść pliki tymczasowe",["copy_logs"]="Kopiuj logi",
                ["default_language"]="Domyślny język",["server_address"]="Adres serwera",["game_path"]="Ścieżka gry SPT",
                ["save"]="Zapisz",["open_folder"]="Otwórz folder",["connecting"]="Łączenie z serwerem SPT…",["ready"]="Gotowe"
            }
        };

    /// <summary>
    /// Raised from the AppWindow Closing handler so the owner can react when the launcher goes
    /// away.
    /// </summary>
    public event EventHandler? LauncherClosed;

    /// <summary>
    /// Owner window: source of the active environment, the running-game gate, the pre-launch checks
    /// and the shared minimize setting.
    /// </summary>
    private readonly MainWindow _owner;
    private readonly AppWindow _appWindow;
    /// <summary>
    /// The single service instance for this window; its CurrentLogin is what every view switch
    /// checks.
    /// </summary>
    private readonly SptLauncherService _launcher = new();
    /// <summary>
    /// Most recently launched game; the exit watcher clears it only if no newer launch has replaced
    /// it.
    /// </summary>
    private Process? _gameProcess;
    /// <summary>
    /// Set once the window starts closing, so the exit watcher does not show a closing window
    /// again.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True while AppWindow_Changed applies its own corrected size, so that change is not taken as
    /// a user resize.
    /// </summary>
    private bool _aspectAdjusting;
    /// <summary>
    /// Last size accepted by the aspect rule; the next resize is compared against it to tell which
    /// dimension the user dragged. 960 by 570 is 540 pixels of 16:9 height plus 30.
    /// </summary>
    private SizeInt32 _lastWindowSize = new(960, 570);
    /// <summary>
    /// Environment whose wipe checkbox state is on screen; it can differ from the owner's active
    /// environment until RebindToActiveEnvironmentAsync runs.
    /// </summary>
    private EvrivoEnvironmentKind _boundEnvironmentKind;
    /// <summary>
    /// Wipe-on-start choice kept separately per environment, so switching environments does not
    /// carry one environment's checkbox over to another.
    /// </summary>
    private readonly Dictionary<EvrivoEnvironmentKind, bool> _wipeProfileOnStartByEnvironment = new()
    {
        [EvrivoEnvironmentKind.Main] = false,
        [EvrivoEnvironmentKind.RaidSeason] = false,
    };

    public SPTLauncherWindow(MainWindow owner)
    {
        _owner = owner;
        // Controls must exist before the wipe checkbox is set on the next line.
        InitializeComponent();
        _boundEnvironmentKind = _owner.ActiveEnvironmentKind;
        ApplyWipeProfileState(_boundEnvironmentKind);
        var handle = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(handle));
        _appWindow.Resize(new SizeInt32(960, 570));
        Title = $"SPT Launcher — {_owner.ActiveEnvironmentDisplayName}";
        // The size is read back after Resize so the first aspect comparison starts from the size
        // the window actually has.
        _lastWindowSize = _appWindow.Size;
        try
        {
            var iconPath = AppIconService.GetIconPath();
            if (!string.IsNullOrWhiteSpace(iconPath))
                _appWindow.SetIcon(iconPath);
        }
        catch
        {
            // App icons are cosmetic; the launcher remains usable without them.
        }
        if (_appWindow.Presenter is OverlappedPresenter presenter) presenter.IsMaximizable = false;
        // The flag is set before listeners are told, so a waiting exit watcher sees the close.
        _appWindow.Closing += (_, _) => { _closing = true; LauncherClosed?.Invoke(this, EventArgs.Empty); };
        _appWindow.Changed += AppWindow_Changed;
        // Runs on every activation but initializes only while nothing is logged in and the main
        // view is visible; otherwise later activations do nothing.
        Activated += async (_, _) =>
        {
            if (CurrentLoginMissing()) await InitializeLauncherAsync();
        };
        LoadSettingsControls();
        ApplyTranslations();
    }

    /// <summary>
    /// Corrects each user resize so the window keeps a 16:9 area plus 30 pixels of height, with a
    /// minimum of 640 by 390.
    /// </summary>
    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Position-only changes and the change caused by this handler's own Resize are skipped.
        if (!args.DidSizeChange || _aspectAdjusting) return;
        var current = sender.Size;
        // The launcher keeps its 16:9 presentation when users resize it.
        // Whichever dimension best follows the requested gesture drives the
        // other one: horizontal resizing changes the width, while vertical
        // resizing changes the height.
        var widthDelta = Math.Abs(current.Width - _lastWindowSize.Width);
        var heightDelta = Math.Abs(current.Height - _lastWindowSize.Height);
        int width, height;
        // Example: from 960x570, dragging the bottom edge to 750 gives heightDelta 180 against
        // widthDelta 0, so the height stays 750 and the width becomes round(720*16/9) = 1280.
        if (heightDelta > widthDelta)
        {
            height = Math.Max(390, current.Height);
            width = Math.Max(640, (int)Math.Round((height - 30) * 16.0 / 9.0));
        }
        else
        {
            // Example: a width dragged to 500 is raised to 640 and the height becomes 360+30 =
            // 390; the two minimums agree under this same rule.
            width = Math.Max(640, current.Width);
            height = Math.Max(390, (int)Math.Round(width * 9.0 / 16.0) + 30);
        }

        // Stored before resizing so the next gesture is measured from the corrected size.
        _lastWindowSize = new SizeInt32(width, height);
        // Already in proportion, so no corrective resize is needed.
        if (current.Width == width && current.Height == height) return;

        _aspectAdjusting = true;
        sender.Resize(_lastWindowSize);
        // Cleared through the dispatcher queue instead of immediately, so the flag stays set past
        // the Resize call above.
        DispatcherQueue.TryEnqueue(() => _aspectAdjusting = false);
    }

    /// <summary>
    /// True only while nothing is logged in but the main view is visible; the Activated handler
    /// uses it to decide whether to initialize.
    /// </summary>
    private bool CurrentLoginMissing() => _launcher.CurrentLogin is null && MainView.Visibility == Visibility.Visible;

    /// <summary>
    /// Connects and tries auto-login, ending either in the main view with the profile loaded or in
    /// the logged-out view. Routing is refreshed first unless the caller has just done it, and the
    /// settings fields are reloaded only when routing changed. Any exception ends in the logged-out
    /// view with its message in the login status, and the finally block always hides the busy
    /// overlay.
    /// </summary>
    private async Task InitializeLauncherAsync(bool refreshRouting = true)
    {
        SetBusy(true, T("connecting"));
        try
        {
            if (refreshRouting)
            {
                var routing = await _launcher.RefreshServerRoutingAsync(_owner.ActiveEnvironmentKind);
                if (routing.Changed) LoadSettingsControls();
            }
            // The Result of the connect response is passed on to pick and download the background.
            var connectResult = (await _launcher.ConnectAsync()).Result;
            var background = await _launcher.DownloadBackgroundAsync(connectResult);
            // A null or empty download leaves the current background in place.
            if (background != null && background.Length > 0) await SetBackgroundAsync(background);
            // A failed auto-login is not an error; it only shows the login form.
            if (!await _launcher.TryAutoLoginAsync())
            {
                ShowLoggedOut();
                return;
            }
            await RefreshProfileAsync();
        }
        catch (Exception ex)
        {
            ShowLoggedOut();
            LoginStatusText.Text = ex.Message;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Decodes image bytes into BackgroundImage. A failure is only logged and leaves the previous
    /// background.
    /// </summary>
    private async Task SetBackgroundAsync(byte[] bytes)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detached so that disposing the writer does not close the stream the image is
                // read from.
                writer.DetachStream();
            }
            // Rewound after writing; otherwise the image would start reading at the end of the
            // data.
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            BackgroundImage.Source = image;
            AppLog.Write($"Launcher background applied ({bytes.Length:N0} bytes).");
        }
        catch (Exception ex)
        {
            AppLog.Write($"Launcher background load failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the login form prefilled with the saved username and clears the logged-in status line.
    /// </summary>
    private void ShowLoggedOut()
    {
        LoggedOutView.Visibility = Visibility.Visible;
        MainView.Visibility = Visibility.Collapsed;
        SettingsView.Visibility = Visibility.Collapsed;
        LoginNameBox.Text = _launcher.SavedUsername;
        LauncherStatusText.Text = "";
    }

    private void ShowMain()
    {
        LoggedOutView.Visibility = Visibility.Collapsed;
        SettingsView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fills the main view from CurrentLogin and the service's metrics, or falls back to the
    /// logged-out view when nobody is logged in.
    /// </summary>
    private async Task RefreshProfileAsync()
    {
        if (_launcher.CurrentLogin is null) { ShowLoggedOut(); return; }
        ShowMain();
        var profile = _launcher.CurrentLogin;
        var metrics = _launcher.Metrics();
        // A blank nickname falls back to the account username.
        ProfileNameText.Text = string.IsNullOrWhiteSpace(metrics.Nickname) ? profile.Username : metrics.Nickname;
        ProfileIdText.Text = profile.AccountId;
        EditionText.Text = profile.Edition;
        BottomUserText.Text = profile.Username;
        BottomSideText.Text = metrics.Side;
        LauncherStatusText.Text = $"Logged in as {profile.Username}.";
        LevelText.Text = metrics.Level.ToString();
        XpProgress.Value = metrics.Progress;
        XpLeftText.Text = $"{metrics.XpLeft:N0} XP";
        // The mod count is fetched last, and a failure only shows "?" instead of leaving the view.
        try { ServerModsText.Text = (await _launcher.GetLoadedModCountAsync()).ToString(); }
        catch { ServerModsText.Text = "?"; }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await LoginEnteredAsync();

    private async void LoginNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Marked handled so the Enter key is not routed further.
        e.Handled = true;
        await LoginEnteredAsync();
    }

    /// <summary>
    /// Logs in with the typed name and offers registration when the login throws
    /// ProfileNotFoundException.
    /// </summary>
    private async Task LoginEnteredAsync()
    {
        var username = LoginNameBox.Text.Trim();
        // A whitespace-only name is rejected before any connection is made.
        if (username.Length == 0) { LoginStatusText.Text = "Enter a profile name."; return; }
        SetBusy(true, "Logging in…");
        try
        {
            await _launcher.ConnectAsync();
            try { await _launcher.LoginAsync(username); }
            catch (ProfileNotFoundException)
            {
                // The overlay is hidden so the registration dialog can be used. On cancel the
                // method returns, and the finally block hides the overlay again.
                SetBusy(false);
                var edition = await AskRegistrationAsync(username);
                if (edition == null) return;
                SetBusy(true, "Registering profile…");
                await _launcher.RegisterAsync(username, edition);
            }
            // Also reached after registration: the new profile is shown if the service now holds a
            // login, and otherwise the logged-out view returns.
            await RefreshProfileAsync();
        }
        catch (Exception ex) { LoginStatusText.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Asks which edition to register. Returns the chosen edition, "Standard" when nothing is
    /// selected (for example with an empty edition list), or null on cancel.
    /// </summary>
    private async Task<string?> AskRegistrationAsync(string username)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = 0 };
        foreach (var edition in _launcher.Editions) combo.Items.Add(edition);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = $"Profile '{username}' does not exist. Choose an edition to register it.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(combo);
        var dialog = new ContentDialog
        {
            XamlRoot = LauncherRoot.XamlRoot,
            Title = "Register SPT Profile",
            Content = panel,
            PrimaryButtonText = "Register",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? combo.SelectedItem?.ToString() ?? "Standard" : null;
    }

    private async void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = _launcher.CurrentLogin;
        if (profile is null) return;
        // No is the default button in ConfirmAsync, so confirming takes a deliberate choice.
        var confirmed = await ConfirmAsync("Delete Profile", $"Delete SPT profile '{profile.Username}'?");
        if (!confirmed) return;
        SetBusy(true, "Deleting profile…");
        try
        {
            await _launcher.RemoveProfileAsync();
            // Reached only on success; on failure the main view stays and an error dialog is
            // shown.
            ShowLoggedOut();
        }
        catch (Exception ex) { await ErrorAsync("Delete Profile", ex.Message); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Clears the login in the service and returns to the login form without asking first.
    /// </summary>
    private void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        _launcher.Logout();
        ShowLoggedOut();
    }

    /// <summary>
    /// Launch steps run in a fixed order: running-game gate, routing refresh, re-initialization if
    /// routing changed, the owner's pre-launch checks, an optional wipe, then the launch and
    /// registration of the process with the owner. A check that returns false stops quietly, while
    /// an exception hides the overlay and shows an error dialog.
    /// </summary>
    private async void StartGameButton_Click(object sender, RoutedEventArgs e)
    {
        if (_launcher.CurrentLogin is null) return;
        try
        {
            // Only one EVRIVO-managed game may run at once, whatever environment it belongs to.
            if (!_owner.CanStartManagedGame())
            {
                await ErrorAsync("Start Game", "A game launched by EVRIVO is already running. Close it before starting another environment.");
                return;
            }
            // Resolve routing at the launch boundary.
            SetBusy(true, "Checking Server Routing…");
            LauncherRoutingRefreshResult routing;
            try
            {
                routing = await _launcher.RefreshServerRoutingAsync(_owner.ActiveEnvironmentKind);
            }
            finally
            {
                // Hidden in finally so a routing failure does not leave the overlay up.
                SetBusy(false);
            }
            if (routing.Changed)
            {
                // Routing was just refreshed, so initialization runs without a second refresh; if
                // the login is lost the launch stops.
                await InitializeLauncherAsync(false);
                if (_launcher.CurrentLogin is null) return;
            }
            if (!await _owner.EnsureActiveFikaCoreBeforeGameLaunchAsync()) return;
            if (!await _owner.EnsureProfileBridgeBeforeGameLaunchAsync()) return;
            if (WipeProfileCheck.IsChecked == true)
            {
                SetBusy(true, "Wiping profile…");
                try
                {
                    await _launcher.WipeProfileAsync();
                    // The wipe is one-shot: this environment's checkbox is cleared only after the
                    // wipe succeeds.
                    SetWipeProfileState(_boundEnvironmentKind, false);
                }
                finally { SetBusy(false); }
            }
            _gameProcess = _launcher.LaunchGame();
            // Handed to the owner right away so it can track the running game.
            _owner.RegisterManagedGameProcess(_gameProcess);
            if (_owner.MinimizeEvrivoWhenGameStarts) MinimizeForGame(_gameProcess);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            await ErrorAsync("Start Game", ex.Message);
        }
    }

    /// <summary>
    /// Hides both windows, waits on a pool thread for the game to exit, then shows them again on
    /// the UI thread unless this window is closing.
    /// </summary>
    private void MinimizeForGame(Process process)
    {
        _owner.MinimizeWithLauncher();
        try { _appWindow.Hide(); } catch { }

        _ = Task.Run(async () =>
        {
            // Errors while waiting are ignored, so the windows are still restored.
            try { await process.WaitForExitAsync(); } catch { }
            if (_closing) return;
            // UI objects are touched only through the dispatcher, because this continuation runs
            // off the UI thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                // The field is cleared only if no newer process has replaced it.
                if (_gameProcess == process) _gameProcess = null;
                try
                {
                    _appWindow.Show();
                    Activate();
                }
                catch { }
                _owner.RestoreWithLauncher();
            });
        });
    }

    /// <summary>
    /// Fields are reloaded from config each time settings open, so edits that were not saved are
    /// discarded.
    /// </summary>
    private void LauncherSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        LoadSettingsControls();
        MainView.Visibility = Visibility.Collapsed;
        LoggedOutView.Visibility = Visibility.Collapsed;
        SettingsView.Visibility = Visibility.Visible;
    }

    private void SettingsBack_Click(object sender, RoutedEventArgs e)
    {
        // Returns to whichever view matches the current login state.
        if (_launcher.CurrentLogin is null) ShowLoggedOut(); else ShowMain();
    }

    private void LoadSettingsControls()
    {
        // A missing server section shows the fixed local default URL.
        ServerUrlBox.Text = _launcher.Config.Server?.Url ?? "https://127.0.0.1:6969";
        GamePathBox.Text = _launcher.Config.GamePath;
        MinimizeOnLaunchCheck.IsChecked = _owner.MinimizeEvrivoWhenGameStarts;
        var languages = new[] { "English", "Deutsch", "Español", "Français", "Polski" };
        // A locale that is null or not in the list selects index 0. This array order maps combo
        // indexes to locale names, the same as in SaveLauncherSettings_Click.
        LanguageBox.SelectedIndex = Math.Max(0, Array.IndexOf(languages, _launcher.Config.DefaultLocale));
    }

    private void SaveLauncherSettings_Click(object sender, RoutedEventArgs e)
    {
        var languages = new[] { "English", "Deutsch", "Español", "Français", "Polski" };
        // Clamping maps no selection (-1) to the first entry, English.
        _launcher.Config.DefaultLocale = languages[Math.Clamp(LanguageBox.SelectedIndex, 0, languages.Length - 1)];
        _launcher.Config.Server.Url = ServerUrlBox.Text.Trim();
        _launcher.Config.GamePath = GamePathBox.Text.Trim();
        _owner.SetMinimizeEvrivoWhenGameStarts(MinimizeOnLaunchCheck.IsChecked == true);
        _launcher.SaveConfig(true);
        // Labels are translated again right after saving, so a newly chosen language shows at
        // once.
        ApplyTranslations();
        SettingsStatus.Text = T("ready");
    }

    private void OpenGameFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The typed path is opened in Explorer only when that directory exists; any start
            // error is swallowed.
            var path = GamePathBox.Text.Trim();
            if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch { }
    }

    private async void ClearSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var backup = _launcher.ClearAllGameSettings();
            // A null backup path means no settings file was found to clear.
            SettingsStatus.Text = backup == null ? "No registry settings file was found." : $"Game settings cleared. Backup: {backup}";
        }
        catch (Exception ex) { await ErrorAsync("Clear Settings", ex.Message); }
    }

    private async void CleanTemp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _launcher.CleanTempFiles();
            SettingsStatus.Text = "Temporary SPT app data cleaned.";
        }
        catch (Exception ex) { await ErrorAsync("Clean Temporary Files", ex.Message); }
    }

    private async void CopyLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(_launcher.CollectLogs());
            Clipboard.SetContent(package);
            SettingsStatus.Text = "Logs copied to clipboard.";
        }
        catch (Exception ex) { await ErrorAsync("Copy Logs", ex.Message); }
    }

    /// <summary>
    /// Picks the table for DefaultLocale, where a blank or unknown locale uses English, then looks
    /// up the key there, then the English entry, then returns the key itself. Example: locale
    /// "Deutsch" with key "save" gives "Speichern", and an unknown key "x" gives "x".
    /// </summary>
    private string T(string key)
        => Translations.GetValueOrDefault(string.IsNullOrWhiteSpace(_launcher.Config.DefaultLocale) ? "English" : _launcher.Config.DefaultLocale, Translations["English"])
            .GetValueOrDefault(key, Translations["English"].GetValueOrDefault(key, key));

    /// <summary>
    /// Relabels every translatable control. Status and dialog texts set elsewhere are plain
    /// literals and do not change.
    /// </summary>
    private void ApplyTranslations()
    {
        LauncherSettingsButton.Content = "⚙ " + T("settings");
        DeleteProfileButton.Content = T("delete_profile");
        WipeProfileCheck.Content = T("wipe_on_start");
        ActiveModsLabel.Text = T("active_mods");
        NextLevelLabel.Text = T("next_level");
        LogoutButton.Content = T("logout");
        StartGameButton.Content = T("start_game");
        LoginButton.Content = T("login_register");
        SettingsTitleText.Text = T("settings");
        SettingsBackButton.Content = T("back");
        LanguageLabel.Text = T("default_language");
        ServerAddressLabel.Text = T("server_address");
        GamePathLabel.Text = T("game_path");
        OpenFolderButton.Content = T("open_folder");
        MinimizeOnLaunchCheck.Content = T("minimize_on_launch");
        ClearSettingsButton.Content = T("clear_settings");
        CleanTempButton.Content = T("clean_temp");
        CopyLogsButton.Content = T("copy_logs");
        SaveSettingsButton.Content = T("save");
    }

    /// <summary>
    /// Only toggles the overlay without disabling any controls, and the text is replaced even when
    /// hiding.
    /// </summary>
    private void SetBusy(bool busy, string text = "Working…")
    {
        BusyText.Text = text;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task<bool> ConfirmAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = LauncherRoot.XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task ErrorAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = LauncherRoot.XamlRoot,
            Title = title,
            Content = content,
            CloseButtonText = "OK"
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Moves the window to the owner's current active environment. It throws while a game is
    /// running and leaves that exception to the caller. It then saves the checkbox state for the
    /// old environment, loads the new one's, resets the service and the visible state, and
    /// initializes again.
    /// </summary>
    public async Task RebindToActiveEnvironmentAsync(bool refreshRouting = true)
    {
        // Never retarget the launcher window underneath a running game.
        if (!_owner.CanStartManagedGame())
            throw new InvalidOperationException("The game is already running. Close it before changing launcher environments.");
        _wipeProfileOnStartByEnvironment[_boundEnvironmentKind] = WipeProfileCheck.IsChecked == true;
        _boundEnvironmentKind = _owner.ActiveEnvironmentKind;
        ApplyWipeProfileState(_boundEnvironmentKind);
        SetBusy(true, $"Loading {_owner.ActiveEnvironmentDisplayName}…");
        try
        {
            // The service and visible fields are reset before settings reload and initialization,
            // so nothing from the previous environment stays on screen.
            _launcher.ResetForActiveEnvironment();
            BackgroundImage.Source = null;
            LoginStatusText.Text = string.Empty;
            LauncherStatusText.Text = string.Empty;
            SettingsStatus.Text = string.Empty;
            Title = $"SPT Launcher — {_owner.ActiveEnvironmentDisplayName}";
            LoadSettingsControls();
            ApplyTranslations();
            ShowLoggedOut();
            await InitializeLauncherAsync(refreshRouting);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Updates the stored state, and the checkbox only when kind is the environment currently
    /// shown.
    /// </summary>
    private void SetWipeProfileState(EvrivoEnvironmentKind kind, bool enabled)
    {
        _wipeProfileOnStartByEnvironment[kind] = enabled;
        if (kind == _boundEnvironmentKind)
            WipeProfileCheck.IsChecked = enabled;
    }

    private void ApplyWipeProfileState(EvrivoEnvironmentKind kind)
    {
        // An environment missing from the dictionary reads as unchecked.
        WipeProfileCheck.IsChecked = _wipeProfileOnStartByEnvironment.TryGetValue(kind, out var enabled) && enabled;
    }

    /// <summary>
    /// Hide and show failures are ignored here, as elsewhere in the window.
    /// </summary>
    public void MinimizeFromOwner() { try { _appWindow.Hide(); } catch { } }
    public void RestoreFromOwner()
    {
        try
        {
            _appWindow.Show();
            Activate();
        }
        catch { }
    }
}
