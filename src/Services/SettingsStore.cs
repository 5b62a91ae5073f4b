using System.Text.Json;
using Core.Desktop.Models;

namespace Core.Desktop.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppConfig _config;

    public SettingsStore(AppConfig config)
    {
        _config = config;
    }

    public async Task<AppSettings> LoadAsync()
    {
        // Without a user file, the machine-wide defaults are the starting point.
        var path = File.Exists(_config.SettingsPath) ? _config.SettingsPath : _config.DefaultSettingsPath;
        var settings = File.Exists(path) ? await JsonStore.ReadAsync<AppSettings>(path, JsonOptions) : null;
        settings ??= new AppSettings();

        // The device id is sent at sign-in, so every installation gets one.
        if (string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            settings.DeviceId = Guid.NewGuid().ToString("N");
        }

        return settings;
    }

    public Task SaveAsync(AppSettings settings) => JsonStore.WriteAsync(_config.SettingsPath, settings, JsonOptions);

    /// <summary>
    /// The folder name, made unique case-insensitively: "Photos", then "Photos-2", "Photos-3".
    /// </summary>
    public static string CreateRemotePrefix(string folderName, IEnumerable<SyncFolderEntry> existing)
    {
        var baseName = string.IsNullOrWhiteSpace(folderName) ? "Dossier" : folderName.Trim();
        var taken = new HashSet<string>(
            existing.Select(entry => entry.RemotePrefix ?? string.Empty),
            StringComparer.OrdinalIgnoreCase);

        var candidate = baseName;
        for (var suffix = 2; taken.Contains(candidate); suffix++)
        {
            candidate = $"{baseName}-{suffix}";
        }

        return candidate;
    }
}
