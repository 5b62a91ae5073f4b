using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Core.Desktop.Tests.TestSupport))]

namespace Core.Desktop.Tests;

/// <summary>
/// Every test runs with HOME and XDG_CONFIG_HOME on a scratch folder and CORE_API_URL on the stub
/// API, started once on a free loopback port.
/// </summary>
public static class TestSupport
{
    public static string Home { get; private set; } = string.Empty;

    public static string DataDirectory { get; private set; } = string.Empty;

    public static WebApplication Api { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Home = NewDirectory();
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        DataDirectory = NewDirectory();
        Api = CoreApi.CoreApiServer.Build(["--urls", "http://127.0.0.1:0", "--data", DataDirectory]);
        Api.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CORE_API_URL", Api.Urls.First());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string NewDirectory() => Directory.CreateTempSubdirectory("core-test-").FullName;

    /// <summary>
    /// Forgets settings, token and sync state, so each test starts as a new installation.
    /// </summary>
    public static AppConfig FreshConfig()
    {
        var config = new AppConfig();
        if (Directory.Exists(config.ConfigDirectory))
        {
            Directory.Delete(config.ConfigDirectory, true);
        }

        return config;
    }

    /// <summary>
    /// Signs alice in to the tenant "acme" and returns her access token.
    /// </summary>
    public static async Task<string> SignInAsync(AppConfig config)
    {
        var auth = new AuthService(config, new TokenStore(config));
        var (state, error) = await auth.LoginAsync("acme", "alice@acme.test", "motdepasse", "test-device", "test", null);
        Assert.True(state.IsAuthenticated, error);
        return (await auth.GetAccessTokenAsync())!;
    }
}
