/*
 * Formats byte counts as short readable sizes in 1024 steps.
 */
namespace Core.Desktop.Models;

public static class FileSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string ToFriendly(long bytes)
    {
        if (bytes < 0)
        {
            return "0 B";
        }

        var value = (double)bytes;
        var unitIndex = 0;

        // Stops at TB, so larger values stay in TB.
        while (value >= 1024 && unitIndex < Units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // 1536 gives 1.5 KB, 10240 gives 10 KB, and 500 gives 500 B.
        var format = value >= 10 || unitIndex == 0 ? "0" : "0.0";
        return $"{value.ToString(format)} {Units[unitIndex]}";
    }
}
