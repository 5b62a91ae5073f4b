/*
 * A local folder with an optional remote prefix, plus a short display label derived from the path.
 */
using System.IO;

namespace Core.Desktop.Models;

public sealed record SyncFolderEntry(string LocalPath, string? RemotePrefix)
{
    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LocalPath))
            {
                return "Dossier";
            }

            // Trailing separators are trimmed first, so "C:\Docs\" gives the leaf "Docs" instead
            // of an empty name.
            var normalized = LocalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var leaf = Path.GetFileName(normalized);
            // When no leaf name remains, the trimmed path itself is shown.
            return string.IsNullOrWhiteSpace(leaf) ? normalized : leaf;
        }
    }
}
