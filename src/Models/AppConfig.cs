/*
 * Supplies the app name, server addresses and file locations. The API address comes from the
 * CORE_API_URL environment variable when it is set, and every per-user file path derives from
 * ConfigDirectory under the user's roaming application data.
 */
namespace Core.Desktop.Models;

public sealed class AppConfig
{
    public string AppName { get; } = "Core";

    /// <summary>
    /// Read once when the instance is built, so a later change to the variable is not seen by that
    /// instance.
    /// </summary>
    public string ApiBaseUrl { get; } = Environment.GetEnvironmentVariable("CORE_API_URL") ?? "https://core-api.example";

    public string UpdateUrl { get; } = "https://corecloud.example";

    public string DefaultSyncFolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Core");

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet, so it may still need
    /// creating before writing.
    /// </summary>
    public string ConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppName);

    public string TokenFilePath =>
        Path.Combine(ConfigDirectory, "tokens.json");

    public string LogDirectory =>
        Path.Combine(ConfigDirectory, "logs");

    public string SyncStatePath =>
        Path.Combine(ConfigDirectory, "sync-state.json");

    public string SettingsPath =>
        Path.Combine(ConfigDirectory, "settings.json");

    /// <summary>
    /// Machine-wide location under common application data, unlike the per-user SettingsPath.
    /// </summary>
    public string DefaultSettingsPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppName,
            "defaults.json");
}
