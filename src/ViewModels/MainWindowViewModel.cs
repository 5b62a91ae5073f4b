using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Vanara.PInvoke;

namespace Core.Desktop.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly SettingsStore _settingsStore;
    private readonly AuthService _authService;
    private readonly ApiClient _apiClient;
    private readonly SyncService _syncService;
    private readonly VirtualDriveService _driveService;
    private readonly Func<string, string, Task<LoginInput?>> _loginPrompt;
    private readonly Func<IReadOnlyList<char>, char?, string, Task<char?>> _pickDriveLetter;
    private AppSettings _settings = new();
    private string _userName = string.Empty;

    [ObservableProperty]
    private string accountText = AuthState.SignedOut().UserName;

    [ObservableProperty]
    private bool isSignedIn;

    [ObservableProperty]
    private SyncIndicatorState syncIndicatorState;

    [ObservableProperty]
    private bool isSyncRunning;

    [ObservableProperty]
    private string syncQueueStatusText = "Aucune synchronisation en cours";

    [ObservableProperty]
    private string statusText = string.Empty;

    public MainWindowViewModel(
        SettingsStore settingsStore,
        AuthService authService,
        ApiClient apiClient,
        SyncService syncService,
        VirtualDriveService driveService,
        Func<string, string, Task<LoginInput?>> loginPrompt,
        Func<IReadOnlyList<char>, char?, string, Task<char?>> pickDriveLetter)
    {
        _settingsStore = settingsStore;
        _authService = authService;
        _apiClient = apiClient;
        _syncService = syncService;
        _driveService = driveService;
        _loginPrompt = loginPrompt;
        _pickDriveLetter = pickDriveLetter;

        // Loading starts but is not awaited, as in FirstRunViewModel.
        _ = InitializeAsync();
    }

    public ObservableCollection<SyncProgressItem> SyncQueue { get; } = new();

    public ObservableCollection<SyncActivityItem> RecentActivity { get; } = new();

    public bool MinimizeToTray => _settings.MinimizeToTray;

    public async Task ReloadSettingsAsync()
    {
        _settings = await _settingsStore.LoadAsync();
        OnPropertyChanged(nameof(MinimizeToTray));
        ShowAccount(await _authService.LoadStateAsync());
    }

    public async Task HandleExternalSyncRequestAsync()
    {
        await ReloadSettingsAsync();
        await OpenDriveIfRequestedAsync();
        await SyncNowCommand.ExecuteAsync(null);
    }

    private async Task InitializeAsync()
    {
        await ReloadSettingsAsync();
        await OpenDriveIfRequestedAsync();
    }

    private async Task OpenDriveIfRequestedAsync()
    {
        if (!_settings.OpenDriveOnNextStart)
        {
            return;
        }

        await OpenDriveAsync();
        _settings.OpenDriveOnNextStart = false;
        await _settingsStore.SaveAsync(_settings);
    }

    private void ShowAccount(AuthState state)
    {
        IsSignedIn = state.IsAuthenticated;
        _userName = state.IsAuthenticated ? state.UserName : string.Empty;
        AccountText = state.IsAuthenticated && !string.IsNullOrWhiteSpace(state.TenantSlug)
            ? $"{state.UserName} ({state.TenantSlug})"
            : state.UserName;
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        var input = await _loginPrompt(_settings.TenantSlug, _settings.LastLoginEmail);
        if (input == null)
        {
            return;
        }

        var (state, error) = await _authService.LoginAsync(
            input.TenantSlug,
            input.Email,
            input.Password,
            _settings.DeviceId,
            Environment.MachineName,
            input.TwoFactorCode);
        if (!string.IsNullOrWhiteSpace(error) || !state.IsAuthenticated)
        {
            StatusText = string.IsNullOrWhiteSpace(error) ? "Connexion non terminée" : error;
            return;
        }

        // Saved settings may have changed while the dialog was open (CLI, deep link).
        _settings = await _settingsStore.LoadAsync();
        _settings.TenantSlug = state.TenantSlug;
        _settings.LastLoginEmail = input.Email;
        _settings.IsProAccount = input.IsProAccount;
        ShowAccount(state);
        StatusText = string.Empty;
        await _settingsStore.SaveAsync(_settings);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await _authService.LogoutAsync();
        ShowAccount(AuthState.SignedOut());
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        if (IsSyncRunning)
        {
            return;
        }

        IsSyncRunning = true;
        try
        {
            var accessToken = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                SyncIndicatorState = SyncIndicatorState.Error;
                AddActivity("Connectez-vous pour synchroniser.", SyncActivityType.Error);
                return;
            }

            SyncIndicatorState = SyncIndicatorState.Syncing;
            SyncQueue.Clear();
            UpdateQueueStatus();
            _settings = await _settingsStore.LoadAsync();
            _apiClient.SetTenantSlug(_settings.TenantSlug);
            _apiClient.SetSyncScope(_settings.SyncScope);

            // Created here, on the UI thread, so the events are raised on it.
            var progress = new Progress<SyncProgressEvent>(OnSyncProgress);
            var summary = await _syncService.SyncAsync(accessToken, _settings, progress);

            var message = $"Synchronisation terminée : {summary.Uploaded} envoyé(s), {summary.Downloaded} reçu(s), "
                + $"{summary.Conflicts} conflit(s), {summary.Skipped} ignoré(s), {summary.Errors} erreur(s).";
            var type = summary.Errors > 0 ? SyncActivityType.Error
                : summary.Conflicts > 0 ? SyncActivityType.Warning
                : SyncActivityType.Info;
            AddActivity(message, type);
            SyncIndicatorState = summary.Errors > 0 ? SyncIndicatorState.Error : SyncIndicatorState.Idle;
        }
        catch (Exception ex)
        {
            AddActivity($"Synchronisation impossible : {ex.Message}", SyncActivityType.Error);
            SyncIndicatorState = SyncIndicatorState.Error;
        }
        finally
        {
            IsSyncRunning = false;
        }
    }

    private void OnSyncProgress(SyncProgressEvent e)
    {
        var item = SyncQueue.FirstOrDefault(existing => existing.Path == e.Path);
        if (item == null)
        {
            item = new SyncProgressItem(e.Action, e.Path);
            SyncQueue.Add(item);
        }

        item.Stage = e.Stage;
        item.Detail = e.Message ?? string.Empty;
        UpdateQueueStatus();
    }

    private void UpdateQueueStatus()
    {
        var open = SyncQueue.Count(item => item.Stage is SyncProgressStage.Pending or SyncProgressStage.Started);
        SyncQueueStatusText = SyncQueue.Count == 0 ? "Aucune synchronisation en cours"
            : open > 0 ? $"{open} fichier(s) restant(s) sur {SyncQueue.Count}"
            : $"{SyncQueue.Count} fichier(s) traité(s)";
    }

    private void AddActivity(string message, SyncActivityType type)
    {
        RecentActivity.Insert(0, new SyncActivityItem(DateTimeOffset.Now, message, type));
        if (RecentActivity.Count > 50)
        {
            RecentActivity.RemoveAt(RecentActivity.Count - 1);
        }
    }

    [RelayCommand]
    private async Task OpenDriveAsync()
    {
        _settings = await _settingsStore.LoadAsync();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var isPro = _settings.IsProAccount;
        var pathsChanged = false;
        if (string.IsNullOrWhiteSpace(_settings.CoreCloudRootPath))
        {
            _settings.CoreCloudRootPath = Path.Combine(profile, "CoreCloud");
            pathsChanged = true;
        }

        if (isPro && string.IsNullOrWhiteSpace(_settings.ShareCoreRootPath))
        {
            _settings.ShareCoreRootPath = Path.Combine(profile, "ShareCore");
            pathsChanged = true;
        }

        if (pathsChanged)
        {
            await _settingsStore.SaveAsync(_settings);
        }

        var message = await _driveService.EnsureAsync(
            _settings.TenantSlug,
            _userName,
            isPro,
            _settings.CoreCloudRootPath,
            isPro ? _settings.ShareCoreRootPath : null,
            _settings.ShareCoreSelectedSpaces,
            refreshPlaceholders: true,
            hydrateShareCore: _settings.ShareCoreStoreLocally);
        if (message != null)
        {
            StatusText = message;
            return;
        }

        StatusText = "Drive ouvert.";
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var coreDrive = MapDriveLetter(_settings.CoreCloudDriveLetter, _settings.CoreCloudRootPath);
        if (isPro)
        {
            MapDriveLetter(_settings.ShareCoreDriveLetter, _settings.ShareCoreRootPath);
        }

        try
        {
            Process.Start(new ProcessStartInfo(coreDrive) { UseShellExecute = true });
        }
        catch
        {
            StatusText = "Impossible d'ouvrir le drive.";
        }
    }

    /// <summary>
    /// The drive path where the letter was free and now points at the root, else the root itself.
    /// </summary>
    private static string MapDriveLetter(string letter, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(letter) || !OperatingSystem.IsWindows())
        {
            return rootPath;
        }

        var device = $"{char.ToUpperInvariant(letter.Trim()[0])}:";
        if (Directory.Exists(device + "\\"))
        {
            return rootPath;
        }

        return Kernel32.DefineDosDevice(0, device, rootPath) ? device + "\\" : rootPath;
    }

    [RelayCommand]
    private Task ChooseCoreCloudLetterAsync() => ChooseDriveLetterAsync(shareCore: false);

    [RelayCommand]
    private Task ChooseShareCoreLetterAsync() => ChooseDriveLetterAsync(shareCore: true);

    private async Task ChooseDriveLetterAsync(bool shareCore)
    {
        var current = shareCore ? _settings.ShareCoreDriveLetter : _settings.CoreCloudDriveLetter;
        var other = shareCore ? _settings.CoreCloudDriveLetter : _settings.ShareCoreDriveLetter;
        var used = DriveInfo.GetDrives().Select(drive => char.ToUpperInvariant(drive.Name[0])).ToHashSet();
        var letters = Enumerable.Range('A', 26)
            .Select(code => (char)code)
            .Where(letter => !used.Contains(letter) && !string.Equals(other.Trim(), letter.ToString(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        char? preferred = string.IsNullOrWhiteSpace(current) ? null : char.ToUpperInvariant(current.Trim()[0]);
        var label = shareCore ? "Lettre du drive ShareCore" : "Lettre du drive CoreCloud";

        var chosen = await _pickDriveLetter(letters, preferred, label);
        if (chosen is not { } letter)
        {
            return;
        }

        _settings = await _settingsStore.LoadAsync();
        if (shareCore)
        {
            _settings.ShareCoreDriveLetter = letter.ToString();
        }
        else
        {
            _settings.CoreCloudDriveLetter = letter.ToString();
        }

        await _settingsStore.SaveAsync(_settings);
        StatusText = $"{label} : {letter}";
    }
}
