/*
 * Mutable per-user settings holding account identity, sync and share paths, drive letters, folder
 * lists and startup behaviour. Every property starts with a default, so a fresh instance is usable
 * before anything is loaded.
 */
namespace Core.Desktop.Models;

public sealed class AppSettings
{
    public string TenantSlug { get; set; } = string.Empty;

    public string LastLoginEmail { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public bool FirstRunCompleted { get; set; }

    public bool IsProAccount { get; set; }

    public bool ShareCoreStoreLocally { get; set; }

    public string SyncScope { get; set; } = "core";

    public string ThemeMode { get; set; } = "system";

    public string CoreCloudBasePath { get; set; } = string.Empty;

    public string ShareCoreBasePath { get; set; } = string.Empty;

    public string CoreCloudRootPath { get; set; } = string.Empty;

    public string ShareCoreRootPath { get; set; } = string.Empty;

    /// <summary>
    /// The default drive letters are bare letters with no colon.
    /// </summary>
    public string CoreCloudDriveLetter { get; set; } = "T";

    public string ShareCoreDriveLetter { get; set; } = "S";

    /// <summary>
    /// Lists start empty rather than null.
    /// </summary>
    public List<string> ShareCoreSelectedSpaces { get; set; } = [];

    public bool OpenDriveOnNextStart { get; set; }

    public List<SyncFolderEntry> SyncFolders { get; set; } = [];

    public List<SyncFolderEntry> BackupFolders { get; set; } = [];

    public List<string> ExcludedPaths { get; set; } = [];

    /// <summary>
    /// Launching at startup and minimizing to the tray are on by default, while the other flags
    /// start false.
    /// </summary>
    public bool StartOnSystemStartup { get; set; } = true;

    public bool MinimizeToTray { get; set; } = true;
}
