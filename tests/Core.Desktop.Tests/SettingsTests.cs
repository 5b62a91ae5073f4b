/*
 * Tests that edit the saved settings, either through the built program run as a child process or
 * through view models and services directly. RunProgramAsync starts Core.Desktop.dll with dotnet
 * and the given arguments, waits for it to exit and then reads the settings file back with a new
 * AppConfig. The child inherits this process's environment, minus the display variables, so it
 * sees the same scratch configuration that FreshConfig prepared. The remaining tests cover the
 * first-run wizard, unique remote prefixes and the autostart entry that StartupManager writes.
 */
using System.Diagnostics;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Core.Desktop.ViewModels;

namespace Core.Desktop.Tests;

public class SettingsTests
{
    internal static async Task<AppSettings> RunProgramAsync(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The program's assembly is copied next to the test assembly, so it is found in
        // AppContext.BaseDirectory.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Core.Desktop.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        // No display: the CLI exits before any window, a deep link once it has saved.
        start.Environment.Remove("DISPLAY");
        start.Environment.Remove("WAYLAND_DISPLAY");
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // If the child has not exited within 60 seconds, WaitForExitAsync throws
        // OperationCanceledException and the test fails.
        await process.WaitForExitAsync(timeout.Token);
        // A new AppConfig is used to read the settings back, so the result shows what the child
        // wrote rather than anything cached in this process.
        return await new SettingsStore(new AppConfig()).LoadAsync();
    }

    [Fact]
    public async Task CliCommandsEditTheSavedSettings()
    {
        TestSupport.FreshConfig();
        var root = TestSupport.NewDirectory();
        var photos = Directory.CreateDirectory(Path.Combine(root, "Photos")).FullName;
        var otherPhotos = Directory.CreateDirectory(Path.Combine(root, "other", "Photos")).FullName;
        var excluded = Path.Combine(photos, "raw");

        await RunProgramAsync("--add-sync", photos);
        // A trailing slash still counts as the same folder, so the list keeps a single entry.
        var settings = await RunProgramAsync("--add-sync", photos + "/");
        Assert.Equal(new SyncFolderEntry(photos, "Photos"), Assert.Single(settings.SyncFolders));

        // A second folder with the same name gets the suffix "-2" in its remote prefix.
        settings = await RunProgramAsync("--add-sync", otherPhotos);
        Assert.Equal("Photos-2", settings.SyncFolders[1].RemotePrefix);

        settings = await RunProgramAsync("--exclude", excluded);
        Assert.Equal([excluded], settings.ExcludedPaths);
        // Include undoes the earlier exclude, leaving the exclusion list empty.
        settings = await RunProgramAsync("--include", excluded);
        Assert.Empty(settings.ExcludedPaths);

        settings = await RunProgramAsync("--remove-sync", photos);
        Assert.Equal(otherPhotos, Assert.Single(settings.SyncFolders).LocalPath);

        // A blank path is ignored and leaves the one remaining folder untouched.
        settings = await RunProgramAsync("--add-sync", "  ");
        Assert.Single(settings.SyncFolders);
    }

    [Fact]
    public async Task DeepLinkSavesScopeTenantAndDriveRequest()
    {
        var config = TestSupport.FreshConfig();

        // The deep link sets the scope and tenant, marks the account as pro, asks for the drive on
        // next start and adds the default folder with prefix "core".
        var settings = await RunProgramAsync("core://open?scope=sharecore&tenant=acme");

        Assert.Equal("sharecore", settings.SyncScope);
        Assert.Equal("acme", settings.TenantSlug);
        Assert.True(settings.IsProAccount);
        Assert.True(settings.OpenDriveOnNextStart);
        Assert.Equal(new SyncFolderEntry(config.DefaultSyncFolderPath, "core"), Assert.Single(settings.SyncFolders));

        // This run reuses the same settings; a link with another scheme and no scope resets the
        // scope to "core".
        settings = await RunProgramAsync("corecloud://open");
        Assert.Equal("core", settings.SyncScope);
    }

    [Fact]
    public async Task WizardFinishWithoutSignInSavesChoicesAndAutostart()
    {
        var config = TestSupport.FreshConfig();
        var folder = TestSupport.NewDirectory();
        var autostart = Path.Combine(TestSupport.Home, ".config", "autostart", "Core.desktop");
        // The sign-in factory throws, so if FinishCommand ever tried to sign in while ConnectNow
        // is false the test would fail.
        var wizard = new FirstRunViewModel(
            new SettingsStore(config),
            new AuthService(config, new TokenStore(config)),
            new StartupManager(config.AppName),
            () => Task.FromResult<string?>(folder),
            () => throw new InvalidOperationException("no sign-in expected"));
        var closed = false;
        wizard.RequestClose += () => closed = true;

        // Finishing without a folder only sets a message and writes no settings file.
        await wizard.FinishCommand.ExecuteAsync(null);
        Assert.Equal("Ajoutez au moins un dossier a synchroniser", wizard.StatusText);
        Assert.False(File.Exists(config.SettingsPath));

        await wizard.AddFolderCommand.ExecuteAsync(null);
        wizard.ConnectNow = false;
        wizard.StartOnSystemStartup = true;
        wizard.MinimizeToTray = false;
        await wizard.FinishCommand.ExecuteAsync(null);

        Assert.True(closed);
        var settings = await new SettingsStore(config).LoadAsync();
        Assert.True(settings.FirstRunCompleted);
        Assert.False(settings.MinimizeToTray);
        Assert.Equal(folder, Assert.Single(settings.SyncFolders).LocalPath);
        // With autostart requested, the wizard writes a desktop entry under the test home's
        // .config folder.
        Assert.Contains("Exec=", File.ReadAllText(autostart));
    }

    [Fact]
    public void RemotePrefixIsMadeUniqueIgnoringCase()
    {
        // "Photos" clashes with "photos" and "Photos-2" with "PHOTOS-2" once case is ignored, so
        // the next free prefix is "Photos-3"; "Music" is free and kept as it is.
        var existing = new[] { new SyncFolderEntry("/a/Photos", "photos"), new SyncFolderEntry("/b/Photos", "PHOTOS-2") };

        Assert.Equal("Photos-3", SettingsStore.CreateRemotePrefix("Photos", existing));
        Assert.Equal("Music", SettingsStore.CreateRemotePrefix("Music", existing));
    }

    [Fact]
    public void StartupManagerWritesThenRemovesTheAutostartEntry()
    {
        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var scratch = TestSupport.NewDirectory();
        // XDG_CONFIG_HOME is pointed at a scratch folder so the entry lands in scratch/autostart;
        // the old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", scratch);
        try
        {
            var entry = Path.Combine(scratch, "autostart", "Core.desktop");
            var manager = new StartupManager("Core");

            // Nothing to remove yet: the autostart folder does not exist.
            manager.SetEnabled(false);

            manager.SetEnabled(true);
            // The Exec line holds the running process path in quotes.
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", File.ReadAllText(entry));

            manager.SetEnabled(false);
            Assert.False(File.Exists(entry));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        }
    }
}
