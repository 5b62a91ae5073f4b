/*
 * Sets up the Avalonia desktop app: it applies the saved theme, shows a first-run wizard when
 * settings say setup is not done, and keeps a tray icon and menu in step with the main window's
 * view model. OnFrameworkInitializationCompleted creates the single MainWindow, then ConfigureTray
 * builds the menu and subscribes to view-model change events. Each of those events sends a refresh
 * to the UI thread through DispatchUI. The cached icons, the menu references and the _isExiting
 * flag are shared state, and _isExiting is what lets the Quit item close the window instead of
 * hiding it to the tray.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Core.Desktop.ViewModels;
using Core.Desktop.Views;

namespace Core.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Null until ConfigureTray runs; UpdateTrayStatus returns early while it is null.
    /// </summary>
    private TrayIcon? _trayIcon;
    /// <summary>
    /// Set by the Quit item just before Shutdown so the Closing handler lets the window close
    /// instead of cancelling and hiding it.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Kept so UpdateTrayStatus can disable manual sync while a sync is running.
    /// </summary>
    private NativeMenuItem? _syncMenuItem;
    /// <summary>
    /// This and the queue submenu are cleared and rebuilt from the view model on every change.
    /// </summary>
    private NativeMenu? _activityMenu;
    private NativeMenu? _syncQueueMenu;
    /// <summary>
    /// Filled lazily, one per state, by GetTrayIcon so each asset is loaded at most once.
    /// </summary>
    private WindowIcon? _trayIconIdle;
    private WindowIcon? _trayIconSync;
    private WindowIcon? _trayIconError;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window and tray; any other lifetime goes
        // straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();
            // The task is discarded; its exceptions are swallowed inside, so the system theme
            // simply stays on failure.
            _ = ApplySavedThemeAsync();

            // Keep the MainWindow object alive for the whole tray lifetime.
            var mainWindow = new MainWindow();
            desktop.MainWindow = mainWindow;

            // The tray is set up before the first-run check, so it exists even while the wizard
            // hides the main window.
            ConfigureTray(desktop, mainWindow);
            _ = InitializeFirstRunAsync(mainWindow);

            // DispatchUI runs the handler inline on the UI thread or posts it there, so the event
            // may be raised from any thread.
            Program.SyncRequested += () => DispatchUI(() => HandleSyncRequested(desktop));
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Any value other than exactly "dark" or "light", including null or different casing, maps to
    /// Default, which follows the system theme.
    /// </summary>
    public static void ApplyTheme(string mode)
    {
        var app = Current;
        if (app == null)
            return;

        app.RequestedThemeVariant = mode switch
        {
            "dark" => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _ => ThemeVariant.Default,
        };
    }

    private static async Task ApplySavedThemeAsync()
    {
        try
        {
            var settingsStore = new SettingsStore(new AppConfig());
            // With ConfigureAwait(false) the rest can resume off the UI thread, so the theme
            // change below is marshalled explicitly.
            var settings = await settingsStore.LoadAsync().ConfigureAwait(false);

            // Must run on the UI thread — RequestedThemeVariant is an Avalonia-bound property.
            await Dispatcher.UIThread.InvokeAsync(() => ApplyTheme(settings.ThemeMode));
        }
        catch
        {
            // Keep system theme when local settings cannot be read.
        }
    }

    private async Task InitializeFirstRunAsync(MainWindow mainWindow)
    {
        var config = new AppConfig();
        var settingsStore = new SettingsStore(config);

        AppSettings settings;
        try
        {
            // If settings cannot be loaded, a new AppSettings is used, and its FirstRunCompleted
            // value decides whether the wizard appears.
            settings = await settingsStore.LoadAsync().ConfigureAwait(false);
        }
        catch
        {
            settings = new AppSettings();
        }

        if (settings.FirstRunCompleted)
            return;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The main window is hidden while the wizard is open; the Closed handler below shows
            // it again.
            mainWindow.Hide();

            var authService = new AuthService(config, new TokenStore(config));
            var startupManager = new StartupManager(config.AppName);

            // Declared first so the login callback can capture the variable and use the wizard as
            // dialog owner; this relies on the callback not being invoked during construction.
            FirstRunWindow? wizard = null;
            wizard = new FirstRunWindow(
                settingsStore,
                authService,
                startupManager,
                () => LoginWindow.ShowDialogAsync(wizard!, settings.TenantSlug, settings.LastLoginEmail));

            // Runs however the wizard is closed: the view model reloads settings the wizard may
            // have written, then the window is shown if it is still hidden.
            wizard.Closed += async (_, _) =>
            {
                if (mainWindow.DataContext is MainWindowViewModel viewModel)
                    await viewModel.ReloadSettingsAsync();

                if (!mainWindow.IsVisible)
                    mainWindow.Show();
            };

            wizard.Show();
        });
    }

    private void ConfigureTray(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        _trayIcon = new TrayIcon
        {
            ToolTipText = "Core",
            Icon = GetTrayIcon(SyncIndicatorState.Idle),
            Menu = BuildTrayMenu(desktop, window),
        };

        _trayIcon.Clicked += delegate
        {
            DispatchUI(() => ShowMainWindow(window));
        };

        // Disposes the tray icon when the application exits.
        desktop.Exit += delegate
        {
            _trayIcon?.Dispose();
        };

        HookTrayToViewModel(window);

        // Unless quitting through the tray, closing the window only hides it when MinimizeToTray
        // is on; otherwise the close goes ahead.
        window.Closing += (_, e) =>
        {
            if (_isExiting)
                return;

            if (window.DataContext is MainWindowViewModel viewModel && viewModel.MinimizeToTray)
            {
                e.Cancel = true;
                window.Hide();
            }
        };
    }

    private void HandleSyncRequested(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The returned task is not awaited, so failures in it do not reach this handler.
        if (desktop.MainWindow?.DataContext is MainWindowViewModel viewModel)
            viewModel.HandleExternalSyncRequestAsync();
    }

    private void HookTrayToViewModel(MainWindow window)
    {
        // If the window has no MainWindowViewModel yet, nothing is hooked and the tray keeps its
        // initial idle state and empty submenus.
        if (window.DataContext is not MainWindowViewModel vm)
            return;

        // Both the indicator state and the running flag feed the icon; a new queue text or a
        // replaced queue collection rebuilds the queue submenu.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.SyncIndicatorState)
                || e.PropertyName == nameof(MainWindowViewModel.IsSyncRunning))
            {
                DispatchUI(() => UpdateTrayStatus(vm));
            }

            if (e.PropertyName == nameof(MainWindowViewModel.SyncQueueStatusText))
            {
                DispatchUI(() => UpdateSyncQueueMenu(vm));
            }

            if (e.PropertyName == nameof(MainWindowViewModel.SyncQueue))
            {
                DispatchUI(() => UpdateSyncQueueMenu(vm));
            }
        };

        vm.RecentActivity.CollectionChanged += delegate
        {
            DispatchUI(() => UpdateActivityMenu(vm));
        };

        // This hooks the SyncQueue instance present now; after SyncQueue is replaced, changes
        // inside the new collection are not subscribed here.
        vm.SyncQueue.CollectionChanged += delegate
        {
            DispatchUI(() => UpdateSyncQueueMenu(vm));
        };

        // Fills the tray once immediately so it reflects current state before any change event
        // arrives.
        UpdateTrayStatus(vm);
        UpdateActivityMenu(vm);
        UpdateSyncQueueMenu(vm);
    }

    private NativeMenu BuildTrayMenu(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        var menu = new NativeMenu();

        var openItem = new NativeMenuItem("Ouvrir Core");
        openItem.Click += delegate
        {
            DispatchUI(() => ShowMainWindow(window));
        };

        _syncMenuItem = new NativeMenuItem("Synchroniser");
        _syncMenuItem.Click += delegate
        {
            DispatchUI(() =>
            {
                if (window.DataContext is MainWindowViewModel viewModel)
                    viewModel.SyncNowCommand.Execute(null);
            });
        };

        _activityMenu = new NativeMenu();
        var activityItem = new NativeMenuItem("Activité récente")
        {
            Menu = _activityMenu,
        };

        _syncQueueMenu = new NativeMenu();
        var syncQueueItem = new NativeMenuItem("Synchronisation en cours")
        {
            Menu = _syncQueueMenu,
        };

        var exitItem = new NativeMenuItem("Quitter");
        exitItem.Click += delegate
        {
            DispatchUI(() =>
            {
                // The flag must be set before Shutdown so the Closing handler does not cancel the
                // close.
                _isExiting = true;
                desktop.Shutdown(0);
            });
        };

        menu.Items.Add(openItem);
        menu.Items.Add(_syncMenuItem);
        menu.Items.Add(syncQueueItem);
        menu.Items.Add(activityItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exitItem);

        return menu;
    }

    private static void ShowMainWindow(Window window)
    {
        // Show, then Normal restores a minimized window, and Activate brings it to the front.
        window.Show();
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private static void DispatchUI(Action action)
    {
        // On the UI thread the action runs synchronously; from any other thread it is queued and
        // runs later.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    private void UpdateTrayStatus(MainWindowViewModel vm)
    {
        if (_trayIcon == null)
            return;

        // A running sync overrides the indicator. For example, IsSyncRunning true with Error shows
        // the sync icon and the "Synchronisation en cours" tooltip.
        var state = vm.IsSyncRunning
            ? SyncIndicatorState.Syncing
            : vm.SyncIndicatorState;

        _trayIcon.Icon = GetTrayIcon(state);

        if (_syncMenuItem != null)
            _syncMenuItem.IsEnabled = !vm.IsSyncRunning;

        _trayIcon.ToolTipText = state switch
        {
            SyncIndicatorState.Syncing => "Core — Synchronisation en cours",
            SyncIndicatorState.Error => "Core — Attention requise",
            _ => "Core",
        };
    }

    private void UpdateActivityMenu(MainWindowViewModel vm)
    {
        if (_activityMenu == null)
            return;

        _activityMenu.Items.Clear();

        // Only the first five entries are shown, as disabled, display-only items.
        var recent = vm.RecentActivity.Take(5).ToList();
        if (recent.Count == 0)
        {
            _activityMenu.Items.Add(new NativeMenuItem("Aucune activité")
            {
                IsEnabled = false,
            });
            return;
        }

        foreach (var item in recent)
        {
            var activityText = $"{item.TimestampText}  {item.Message}";
            // Caps each label at 80 characters. For example, a 100-character text becomes its
            // first 77 characters plus "...".
            if (activityText.Length > 80)
                activityText = activityText[..77] + "...";

            _activityMenu.Items.Add(new NativeMenuItem(activityText)
            {
                IsEnabled = false,
            });
        }
    }

    private void UpdateSyncQueueMenu(MainWindowViewModel vm)
    {
        if (_syncQueueMenu == null)
            return;

        _syncQueueMenu.Items.Clear();

        var queue = vm.SyncQueue.Take(5).ToList();
        if (queue.Count == 0)
        {
            _syncQueueMenu.Items.Add(new NativeMenuItem("Aucune synchronisation")
            {
                IsEnabled = false,
            });
            return;
        }

        foreach (var item in queue)
        {
            // Only the last path segment is shown, to keep the label short.
            var displayPath = ShortenPath(item.Path);
            var text = $"{item.ActionLabel}: {displayPath} — {item.StageLabel}";
            // A Detail that is null, empty or whitespace adds nothing to the label.
            if (!string.IsNullOrWhiteSpace(item.Detail))
                text += $" ({item.Detail})";

            if (text.Length > 80)
                text = text[..77] + "...";

            _syncQueueMenu.Items.Add(new NativeMenuItem(text)
            {
                IsEnabled = false,
            });
        }
    }

    private WindowIcon GetTrayIcon(SyncIndicatorState state)
    {
        // ??= loads each state's icon on first request and reuses it afterwards.
        return state switch
        {
            SyncIndicatorState.Syncing => _trayIconSync ??= LoadTrayIcon("core_tray_sync.png"),
            SyncIndicatorState.Error => _trayIconError ??= LoadTrayIcon("core_tray_error.png"),
            _ => _trayIconIdle ??= LoadTrayIcon("core_tray_idle.png"),
        };
    }

    private static WindowIcon LoadTrayIcon(string primaryAsset)
    {
        var candidates = new Uri[]
        {
            new($"avares://Core.Desktop/Assets/{primaryAsset}"),
            new("avares://Core.Desktop/Assets/core_logo.ico"),
            new("avares://Core.Desktop/Assets/core_logo.png"),
            new("avares://Core.Desktop/Assets/avalonia-logo.ico"),
        };

        // Uses the first candidate that exists, in listed order; if none exists, it falls back to
        // the last one without checking it.
        var assetUri = candidates.FirstOrDefault(uri => AssetLoader.Exists(uri))
            ?? candidates[^1];

        using var stream = AssetLoader.Open(assetUri);
        return new WindowIcon(new Bitmap(stream));
    }

    private static string ShortenPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        // Backslashes become slashes so Windows and Unix paths split the same way. For example,
        // "C:\docs\a.txt" becomes "C:/docs/a.txt", splits into C:, docs and a.txt, and returns
        // "a.txt".
        var normalized = path.Replace('\\', '/');
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var lastSegment = parts.LastOrDefault();
        // When nothing is left after splitting, as with "/", the original path is returned
        // unchanged.
        return string.IsNullOrWhiteSpace(lastSegment) ? path : lastSegment;
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Copied to an array first because removing from DataValidators while enumerating it would
        // invalidate the enumeration.
        var pluginsToRemove = BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();
        foreach (var plugin in pluginsToRemove)
            BindingPlugins.DataValidators.Remove(plugin);
    }
}
