/*
 * Local file record pairing its disk path with remote path, hash, size and time.
 */
namespace Core.Desktop.Models;

public sealed record LocalFileDescriptor(
    string LocalPath,
    string RemotePath,
    string Hash,
    long Size,
    DateTimeOffset ModifiedUtc);
