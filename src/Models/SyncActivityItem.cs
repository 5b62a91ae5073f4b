/*
 * Timestamped activity message, shown as local 24-hour time.
 */
using System;

namespace Core.Desktop.Models;

public sealed record SyncActivityItem(DateTimeOffset Timestamp, string Message, SyncActivityType Type)
{
    public string TimestampText => Timestamp.ToLocalTime().ToString("HH:mm");
}
