/*
 * Declares plain enumerations for a sync indicator, activity severity, per-item sync actions,
 * progress stages and sync direction, with no behavior of their own.
 */
namespace Core.Desktop.Models;

public enum SyncIndicatorState
{
    Idle,
    Syncing,
    Error
}

public enum SyncActivityType
{
    Info,
    Warning,
    Error
}

public enum SyncAction
{
    Upload,
    Download,
    Conflict,
    Skip,
    Error
}

public enum SyncProgressStage
{
    Pending,
    Started,
    Completed,
    Skipped,
    Failed
}

public enum SyncMode
{
    Bidirectional,
    UploadOnly,
    DownloadOnly
}
