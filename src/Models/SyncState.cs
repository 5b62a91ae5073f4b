/*
 * Last sync time plus a keyed index of local file descriptors.
 */
using System;
using System.Collections.Generic;

namespace Core.Desktop.Models;

public sealed class SyncState
{
    public DateTimeOffset LastSyncUtc { get; set; }

    public Dictionary<string, FileDescriptor> LocalIndex { get; set; } = new();
}
