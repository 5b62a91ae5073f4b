/*
 * Headless Avalonia tests that build the real MainWindow and drive the view model it sets as its
 * DataContext. OpenAsync writes settings to disk first, then builds the window and reloads them,
 * so every test starts from a known folder list and tenant. A sync is checked end to end: the file
 * lands in the test server's data directory under tenants/acme/core/<prefix>, and the indicator,
 * activity list and queue show the result. Other tests cover a missing token, an unreachable API,
 * settings changed by a separate CLI process while the window is open, and the drive-letter
 * picker.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Core.Desktop.ViewModels;
using Core.Desktop.Views;

namespace Core.Desktop.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensWithItsResources()
    {
        // The return value is not needed here: MainWindow takes no arguments and loads its own
        // settings.
        TestSupport.FreshConfig();
        var window = new MainWindow();
        window.Show();

        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        await viewModel.ReloadSettingsAsync();
        Assert.NotNull(window.Icon);
        // No one is signed in, so the account line shows the guest label.
        Assert.Equal("Invité", viewModel.AccountText);
        Assert.Contains(window.GetLogicalDescendants().OfType<Button>(), button => Equals(button.Content, "Synchroniser"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SyncSignedInPutsTheFileOnTheServer()
    {
        var config = TestSupport.FreshConfig();
        await TestSupport.SignInAsync(config);
        var folder = TestSupport.NewDirectory();
        await File.WriteAllTextAsync(Path.Combine(folder, "note.txt"), "bonjour");
        var viewModel = await OpenAsync(config, folder);

        await viewModel.SyncNowCommand.ExecuteAsync(null);

        // OpenAsync used the folder name as the remote prefix, so the server copy sits under that
        // name.
        var prefix = Path.GetFileName(folder);
        var onServer = Path.Combine(TestSupport.DataDirectory, "tenants", "acme", "core", prefix, "note.txt");
        Assert.Equal("bonjour", await File.ReadAllTextAsync(onServer));
        Assert.Equal(SyncIndicatorState.Idle, viewModel.SyncIndicatorState);
        Assert.False(viewModel.IsSyncRunning);
        // RecentActivity[0] is taken as the summary line of the run that just finished.
        Assert.Equal(SyncActivityType.Info, viewModel.RecentActivity[0].Type);
        Assert.Contains("1 envoyé(s)", viewModel.RecentActivity[0].Message);
        // Queue paths are the prefix and the relative path joined with a forward slash.
        Assert.Contains(viewModel.SyncQueue, item => item.Path == $"{prefix}/note.txt" && item.Stage == SyncProgressStage.Completed);
    }

    [AvaloniaFact]
    public async Task SyncWithoutTokenAsksToSignIn()
    {
        var config = TestSupport.FreshConfig();
        // No sign-in happened, so the sync has no token and must stop with a request to connect.
        var viewModel = await OpenAsync(config, TestSupport.NewDirectory());

        await viewModel.SyncNowCommand.ExecuteAsync(null);

        Assert.Equal(SyncIndicatorState.Error, viewModel.SyncIndicatorState);
        var line = Assert.Single(viewModel.RecentActivity);
        Assert.Equal(SyncActivityType.Error, line.Type);
        Assert.Contains("Connectez-vous", line.Message);
    }

    [AvaloniaFact]
    public async Task SyncWithUnreachableServerEndsAsAnErrorLine()
    {
        var config = TestSupport.FreshConfig();
        await TestSupport.SignInAsync(config);
        var apiUrl = Environment.GetEnvironmentVariable("CORE_API_URL");
        // Port 1 on loopback normally has nothing listening, so every request fails; the old value
        // is restored in finally so later tests reach the real test server.
        Environment.SetEnvironmentVariable("CORE_API_URL", "http://127.0.0.1:1");
        try
        {
            var viewModel = await OpenAsync(config, TestSupport.NewDirectory());

            await viewModel.SyncNowCommand.ExecuteAsync(null);

            Assert.Equal(SyncIndicatorState.Error, viewModel.SyncIndicatorState);
            Assert.Equal(SyncActivityType.Error, viewModel.RecentActivity[0].Type);
            Assert.StartsWith("Synchronisation impossible", viewModel.RecentActivity[0].Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CORE_API_URL", apiUrl);
        }
    }

    [AvaloniaFact]
    public async Task CliChangesWhileTheWindowIsOpenAreSyncedAndKept()
    {
        var config = TestSupport.FreshConfig();
        await TestSupport.SignInAsync(config);
        var folder = TestSupport.NewDirectory();
        // The excluded folder lives inside the synced folder and is only excluded later by the
        // CLI, while the window is already open.
        var excluded = Directory.CreateDirectory(Path.Combine(folder, "private")).FullName;
        await File.WriteAllTextAsync(Path.Combine(excluded, "p.txt"), "p");
        var added = TestSupport.NewDirectory();
        await File.WriteAllTextAsync(Path.Combine(added, "b.txt"), "b");
        var viewModel = await OpenAsync(config, folder);

        // Both CLI runs rewrite the settings file beneath the open window, and the sync that
        // follows must pick up the added folder and skip the excluded one.
        await SettingsTests.RunProgramAsync("--add-sync", added);
        var cli = await SettingsTests.RunProgramAsync("--exclude", excluded);
        await viewModel.SyncNowCommand.ExecuteAsync(null);
        // Opening the drive afterwards must not undo the CLI changes: the saved folders and
        // exclusions still match what the CLI last wrote, and a CloudRoot path has been recorded.
        await viewModel.OpenDriveCommand.ExecuteAsync(null);

        var server = Path.Combine(TestSupport.DataDirectory, "tenants", "acme", "core");
        Assert.True(File.Exists(Path.Combine(server, Path.GetFileName(added), "b.txt")));
        Assert.False(File.Exists(Path.Combine(server, Path.GetFileName(folder), "private", "p.txt")));
        var saved = await new SettingsStore(config).LoadAsync();
        Assert.Equal(cli.SyncFolders, saved.SyncFolders);
        Assert.Equal([excluded], saved.ExcludedPaths);
        Assert.NotEmpty(saved.CoreCloudRootPath);
    }

    [AvaloniaFact]
    public void DriveLetterConfirmNeedsALetter()
    {
        // Collects every letter the picker hands to its close callback.
        var closedWith = new List<char?>();
        var picker = new DriveLetterViewModel(['E', 'T'], 'T', "Lettre du drive CoreCloud", closedWith.Add);
        // The preferred letter 'T' is preselected because it appears among the offered letters.
        Assert.Equal('T', picker.SelectedLetter);
        picker.ConfirmCommand.Execute(null);
        Assert.Equal(new char?[] { 'T' }, closedWith);

        // With no letters to choose from, Confirm must not call back, so the list still holds just
        // the earlier 'T', and an error message is shown instead.
        var empty = new DriveLetterViewModel([], 'T', "Lettre du drive ShareCore", closedWith.Add);
        empty.ConfirmCommand.Execute(null);
        Assert.Single(closedWith);
        Assert.NotEmpty(empty.ErrorMessage);
    }

    /// <summary>
    /// Settings are saved before the window is built, and ReloadSettingsAsync is awaited so the
    /// view model has read them before the test acts.
    /// </summary>
    private static async Task<MainWindowViewModel> OpenAsync(AppConfig config, string folder)
    {
        await new SettingsStore(config).SaveAsync(new AppSettings
        {
            FirstRunCompleted = true,
            TenantSlug = "acme",
            SyncFolders = [new SyncFolderEntry(folder, Path.GetFileName(folder))],
        });
        var viewModel = (MainWindowViewModel)new MainWindow().DataContext!;
        await viewModel.ReloadSettingsAsync();
        return viewModel;
    }
}
