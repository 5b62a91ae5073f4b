/*
 * Shows a modal dialog for picking a drive letter and returns the choice as a nullable char.
 * ShowDialogAsync makes sure the dialog opens on the UI thread, either directly or by posting to
 * it, and relays the result back to the caller. ShowDialogInternal builds the window and gives it
 * a view model whose callback closes the window with the chosen value. The constructor also sets
 * the window icon from the first bundled asset that exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Core.Desktop.ViewModels;

namespace Core.Desktop.Views
{
    public partial class DriveLetterWindow : Window
    {
        private DriveLetterViewModel? _viewModel;

        public DriveLetterWindow()
        {
            InitializeComponent();
            Icon = LoadWindowIcon();
        }

        public static Task<char?> ShowDialogAsync(
            Window owner,
            IReadOnlyList<char> availableLetters,
            char? preferredLetter,
            string label)
        {
            // When the caller is already on the UI thread, the dialog task is returned as is, with
            // no extra wrapping.
            if (Dispatcher.UIThread.CheckAccess())
            {
                return ShowDialogInternal(owner, availableLetters, preferredLetter, label);
            }

            // Post returns at once, so this TaskCompletionSource hands the dialog's result, or any
            // exception it throws, back to the caller on the other thread.
            var tcs = new TaskCompletionSource<char?>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await ShowDialogInternal(owner, availableLetters, preferredLetter, label).ConfigureAwait(false);
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        private static Task<char?> ShowDialogInternal(
            Window owner,
            IReadOnlyList<char> availableLetters,
            char? preferredLetter,
            string label)
        {
            var window = new DriveLetterWindow();
            window.SetViewModel(availableLetters, preferredLetter, label);
            return window.ShowDialog<char?>(owner);
        }

        private void SetViewModel(
            IReadOnlyList<char> availableLetters,
            char? preferredLetter,
            string label)
        {
            // The view model calls this callback with a letter, and Close(value) completes the
            // ShowDialog task with that value.
            _viewModel = new DriveLetterViewModel(availableLetters, preferredLetter, label, value => Close(value));
            DataContext = _viewModel;
        }

        private static WindowIcon? LoadWindowIcon()
        {
            var iconUris = new[]
            {
                new Uri("avares://Core.Desktop/Assets/core_logo.ico"),
                new Uri("avares://Core.Desktop/Assets/core_logo.png"),
                new Uri("avares://Core.Desktop/Assets/avalonia-logo.ico")
            };
            // Takes the first URI in list order that AssetLoader reports as present, and uses the
            // last entry when none of them exist.
            var iconUri = iconUris.FirstOrDefault(uri => AssetLoader.Exists(uri, null)) ?? iconUris.Last();
            // The stream only needs to last while the Bitmap is built, so it is disposed when the
            // method returns.
            using var stream = AssetLoader.Open(iconUri, null);
            return new WindowIcon(new Bitmap(stream));
        }
    }
}
