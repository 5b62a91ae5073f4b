/*
 * Sets up the first-run window: it builds a FirstRunViewModel from the injected services, a
 * folder-picker callback and a login prompt, and makes it the DataContext. The window closes when
 * the view model raises RequestClose, and its icon comes from the first embedded asset that
 * exists.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Core.Desktop.ViewModels;
using Core.Desktop.Models;
using Core.Desktop.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Desktop.Views;

public partial class FirstRunWindow : Window
{
    private readonly FirstRunViewModel _viewModel;

    /// <summary>
    /// Leaves _viewModel unset and DataContext empty; only the other constructor wires the view
    /// model.
    /// </summary>
    public FirstRunWindow()
    {
        InitializeComponent();
    }

    public FirstRunWindow(
        SettingsStore settingsStore,
        AuthService authService,
        StartupManager startupManager,
        Func<Task<LoginInput?>> loginPrompt)
    {
        InitializeComponent();

        _viewModel = new FirstRunViewModel(
            settingsStore,
            authService,
            startupManager,
            PickFolderAsync,
            loginPrompt);

        _viewModel.RequestClose += () => Close();
        DataContext = _viewModel;
        Icon = LoadWindowIcon();
    }

    private async Task<string?> PickFolderAsync()
    {
        var options = new FolderPickerOpenOptions
        {
            Title = "Choisir un dossier a synchroniser",
            AllowMultiple = false
        };

        // Yields null when the picker returns no folder, or when the chosen folder has no local
        // filesystem path.
        var folder = (await StorageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
        return folder?.TryGetLocalPath();
    }

    internal static WindowIcon LoadWindowIcon()
    {
        var candidates = new[]
        {
            new Uri("avares://Core.Desktop/Assets/core_logo.ico"),
            new Uri("avares://Core.Desktop/Assets/core_logo.png"),
            new Uri("avares://Core.Desktop/Assets/avalonia-logo.ico")
        };

        // The first candidate that exists wins. If none exists, the last URI is opened anyway.
        var chosenUri = candidates.FirstOrDefault(uri => AssetLoader.Exists(uri)) ?? candidates[^1];
        using var stream = AssetLoader.Open(chosenUri);
        return new WindowIcon(new Bitmap(stream));
    }
}
