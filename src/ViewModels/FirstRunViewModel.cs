/*
 * A two-step first-run wizard: step 0 collects local folders to synchronize, and step 1 collects
 * startup and tray options plus an optional immediate sign-in. The constructor starts loading
 * saved settings in the background, and that load fills the folder list and option toggles. Folder
 * picking and login are injected as delegates, so the view model only awaits their results.
 * Finishing updates the loaded settings object, saves it, applies the startup registration and
 * raises RequestClose. Any cancellation or failure in the sign-in branch keeps the wizard open
 * with a status message, and nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Core.Desktop.Models;
using Core.Desktop.Services;

namespace Core.Desktop.ViewModels;

public partial class FirstRunViewModel : ViewModelBase
{
    private readonly SettingsStore _settingsStore;
    private readonly AuthService _authService;
    private readonly StartupManager _startupManager;
    private readonly Func<Task<string?>> _pickFolderAsync;
    private readonly Func<Task<LoginInput?>> _loginPrompt;

    [ObservableProperty]
    private int stepIndex;

    [ObservableProperty]
    private bool startOnSystemStartup;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Holds the loaded settings. FinishAsync changes this same instance, so values the wizard
    /// never shows, such as DeviceId, are kept when it is saved. Until loading finishes it is a
    /// default instance.
    /// </summary>
    private AppSettings _settings = new();

    [ObservableProperty]
    private bool minimizeToTray = true;

    [ObservableProperty]
    private bool connectNow = true;

    [ObservableProperty]
    private string statusText = string.Empty;

    public ObservableCollection<SyncFolderEntry> SyncFolders { get; } = new();

    public bool IsStepFolders => StepIndex == 0;

    public bool IsStepOptions => StepIndex == 1;

    public bool CanGoBack => StepIndex > 0;

    public bool CanGoNext => StepIndex == 0;

    public bool CanFinish => StepIndex == 1;

    public event Action? RequestClose;

    public FirstRunViewModel(
        SettingsStore settingsStore,
        AuthService authService,
        StartupManager startupManager,
        Func<Task<string?>> pickFolderAsync,
        Func<Task<LoginInput?>> loginPrompt)
    {
        _settingsStore = settingsStore;
        _authService = authService;
        _startupManager = startupManager;
        _pickFolderAsync = pickFolderAsync;
        _loginPrompt = loginPrompt;

        SyncFolders.CollectionChanged += OnSyncFoldersChanged;

        // Loading is not awaited, so the constructor returns before the saved settings are
        // applied.
        _ = InitializeAsync();
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        if (_pickFolderAsync == null)
        {
            StatusText = "Selection de dossier indisponible";
            return;
        }
        var folderPath = await _pickFolderAsync();
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        // Paths are compared case-insensitively, so C:\Docs and c:\docs count as the same folder.
        if (SyncFolders.Any(entry => string.Equals(entry.LocalPath, folderPath, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText = "Ce dossier est deja ajoute";
            return;
        }

        // Name is the last path segment, for example Photos for C:\Users\a\Photos. The existing
        // entries are passed along so the new prefix is built with them in view.
        var folderName = new System.IO.DirectoryInfo(folderPath).Name;
        var remotePrefix = SettingsStore.CreateRemotePrefix(folderName, SyncFolders);
        SyncFolders.Add(new SyncFolderEntry(folderPath, remotePrefix));
        StatusText = string.Empty;
    }

    [RelayCommand]
    private void RemoveFolder(SyncFolderEntry? entry)
    {
        if (entry == null)
        {
            return;
        }

        SyncFolders.Remove(entry);
    }

    [RelayCommand]
    private void NextStep()
    {
        // Gates the move to step 1 on having at least one folder.
        if (SyncFolders.Count == 0)
        {
            StatusText = "Ajoutez au moins un dossier a synchroniser";
            return;
        }

        StepIndex = 1;
        StatusText = string.Empty;
    }

    [RelayCommand]
    private void PreviousStep()
    {
        if (StepIndex > 0)
        {
            StepIndex -= 1;
            StatusText = string.Empty;
        }
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        // Stops a second run while the login or save of the first is still being awaited.
        if (IsBusy)
        {
            return;
        }

        // Folders can still be removed after NextStep, so the count is checked again and the
        // wizard goes back to the folder step.
        if (SyncFolders.Count == 0)
        {
            StatusText = "Ajoutez au moins un dossier a synchroniser";
            StepIndex = 0;
            return;
        }
        IsBusy = true;
        StatusText = string.Empty;

        try
        {
            // Copies the entries into a new list, so later edits to the observable collection do
            // not change the settings object.
            _settings.SyncFolders = SyncFolders.ToList();
            _settings.StartOnSystemStartup = StartOnSystemStartup;
            _settings.MinimizeToTray = MinimizeToTray;
            _settings.FirstRunCompleted = true;

            if (ConnectNow)
            {
                if (_loginPrompt == null)
                {
                    StatusText = "Connexion indisponible";
                    return;
                }
                var loginInput = await _loginPrompt();
                if (loginInput == null)
                {
                    StatusText = "Connexion annulee";
                    return;
                }
                var deviceName = Environment.MachineName;
                var loginResult = await _authService.LoginAsync(
                    loginInput.TenantSlug,
                    loginInput.Email,
                    loginInput.Password,
                    _settings.DeviceId,
                    deviceName,
                    loginInput.TwoFactorCode
                );

                // A reported error takes priority. The authentication state is only checked when
                // there is no error.
                if (!string.IsNullOrWhiteSpace(loginResult.Error))
                {
                    StatusText = loginResult.Error;
                    return;
                }

                if (!loginResult.State.IsAuthenticated)
                {
                    StatusText = "Connexion non terminee";
                    return;
                }

                // The tenant comes from the server's login state, while the email and account type
                // come from what the user typed.
                _settings.TenantSlug = loginResult.State.TenantSlug;
                _settings.LastLoginEmail = loginInput.Email;
                _settings.IsProAccount = loginInput.IsProAccount;
            }

            // Settings are saved before the startup registration is applied and the window is
            // closed. An exception here skips both, and the finally block still clears IsBusy.
            await _settingsStore.SaveAsync(_settings);
            _startupManager.SetEnabled(StartOnSystemStartup);

            RequestClose?.Invoke();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task InitializeAsync()
    {
        _settings = await _settingsStore.LoadAsync();

        // Clearing first keeps the loaded entries from being appended to whatever the list already
        // holds.
        SyncFolders.Clear();
        foreach (var entry in _settings.SyncFolders)
        {
            SyncFolders.Add(entry);
        }

        StartOnSystemStartup = _settings.StartOnSystemStartup;
        MinimizeToTray = _settings.MinimizeToTray;
    }

    /// <summary>
    /// Clears the status message whenever the list is non-empty after a change, which removes the
    /// "at least one folder" prompt once a folder is added.
    /// </summary>
    private void OnSyncFoldersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (SyncFolders.Count > 0)
        {
            StatusText = string.Empty;
        }
    }

    /// <summary>
    /// The step flags are computed from StepIndex and have no change notification of their own, so
    /// each is raised here whenever the step changes.
    /// </summary>
    partial void OnStepIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsStepFolders));
        OnPropertyChanged(nameof(IsStepOptions));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanFinish));
    }
}
