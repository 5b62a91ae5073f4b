/*
 * Shows one login window at a time and returns a task that completes with the user's LoginInput,
 * or null if the window closes without one. Calls from other threads are posted to the UI
 * dispatcher and their result is relayed back. A call made while the window is still visible
 * brings that window forward and returns the same pending task. Two static fields hold the open
 * window and its result source, and both are cleared when the window closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Core.Desktop.Models;
using Core.Desktop.ViewModels;

namespace Core.Desktop.Views;

public partial class LoginWindow : Window
{
    private static LoginWindow? _activeWindow;
    /// <summary>
    /// Every caller shares this while the window is visible, and the Closed handler resets it to
    /// null.
    /// </summary>
    private static TaskCompletionSource<LoginInput?>? _activeResult;
    private LoginViewModel? _viewModel;

    public LoginWindow()
    {
        InitializeComponent();
        Icon = LoadWindowIcon();
    }

    public static Task<LoginInput?> ShowDialogAsync(Window? owner, string? defaultTenant, string? defaultEmail)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            return ShowDialogInternal(owner, defaultTenant, defaultEmail);
        }

        var tcs = new TaskCompletionSource<LoginInput?>();
        // The posted delegate is not awaited by anyone, so its result or exception is passed to
        // tcs for the caller.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var result = await ShowDialogInternal(owner, defaultTenant, defaultEmail).ConfigureAwait(false);
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    private static Task<LoginInput?> ShowDialogInternal(Window? owner, string? defaultTenant, string? defaultEmail)
    {
        // Reuse happens only when the window is visible and a result source exists; otherwise a
        // new window is created.
        if (_activeWindow is { IsVisible: true } && _activeResult is not null)
        {
            _activeWindow.Activate();
            // Setting Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            _activeWindow.Topmost = true;
            _activeWindow.Topmost = false;
            return _activeResult.Task;
        }

        var tcs = new TaskCompletionSource<LoginInput?>();
        var window = new LoginWindow();
        // The view model callback sets the result before closing, so the Closed handler's null
        // result is skipped.
        window.SetViewModel(defaultTenant, defaultEmail, result =>
        {
            if (!tcs.Task.IsCompleted)
            {
                tcs.TrySetResult(result);
            }
            window.Close();
        });

        _activeWindow = window;
        _activeResult = tcs;
        window.Owner = owner;
        window.Opened += (_, _) =>
        {
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
        };
        window.Closed += (_, _) =>
        {
            if (!tcs.Task.IsCompleted)
            {
                // Closing by any other route, such as the title bar, completes the task with null.
                tcs.TrySetResult(null);
            }
            _activeWindow = null;
            _activeResult = null;
        };
        window.Show();
        return tcs.Task;
    }

    private void SetViewModel(string? defaultTenant, string? defaultEmail, Action<LoginInput?>? closeOverride = null)
    {
        // Without an override, the result is passed to Window.Close as the dialog result.
        var close = closeOverride ?? Close;
        _viewModel = new LoginViewModel(defaultTenant, defaultEmail, close);
        DataContext = _viewModel;
    }

    private static WindowIcon? LoadWindowIcon()
    {
        var iconCandidates = new[]
        {
            new Uri("avares://Core.Desktop/Assets/core_logo.ico"),
            new Uri("avares://Core.Desktop/Assets/core_logo.png"),
            new Uri("avares://Core.Desktop/Assets/avalonia-logo.ico")
        };

        // Takes the first asset that exists; if none exist, the last candidate is opened anyway.
        var iconUri = iconCandidates.FirstOrDefault(uri => AssetLoader.Exists(uri))
            ?? iconCandidates[^1];

        using var stream = AssetLoader.Open(iconUri);
        return new WindowIcon(new Bitmap(stream));
    }
}
