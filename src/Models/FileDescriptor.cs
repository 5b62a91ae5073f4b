/*
 * Server file metadata whose JSON names map to camelCase keys, with display labels for size and
 * local modification time.
 */
using System.Text.Json.Serialization;

namespace Core.Desktop.Models;

public sealed record FileDescriptor(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("modifiedUtc")] DateTimeOffset ModifiedUtc)
{
    public string SizeLabel => FileSizeFormatter.ToFriendly(Size);

    /// <summary>
    /// Converted to local time and shown as day/month hour:minute, with no year.
    /// </summary>
    public string ModifiedLabel => ModifiedUtc.ToLocalTime().ToString("dd/MM HH:mm");
}
