/*
 * A path paired with its sync action and an optional reason.
 */
namespace Core.Desktop.Models;

public sealed record SyncEntry(string Path, SyncAction Action, string? Reason = null);
