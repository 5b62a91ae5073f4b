/*
 * Reports the progress stage of one action on a path, with an optional message.
 */
namespace Core.Desktop.Models;

public sealed record SyncProgressEvent(SyncAction Action, string Path, SyncProgressStage Stage, string? Message);
