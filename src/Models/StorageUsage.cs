/*
 * Byte usage against a quota, with formatted labels and a percentage.
 */
namespace Core.Desktop.Models;

public sealed record StorageUsage(long UsedBytes, long QuotaBytes)
{
    public string UsedLabel => FileSizeFormatter.ToFriendly(UsedBytes);

    public string QuotaLabel => FileSizeFormatter.ToFriendly(QuotaBytes);

    /// <summary>
    /// A zero or negative quota yields 0 instead of dividing.
    /// </summary>
    public double Percent => QuotaBytes > 0 ? (double)UsedBytes / QuotaBytes * 100.0 : 0;
}
