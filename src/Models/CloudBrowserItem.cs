/*
 * Row model for a cloud browser list that turns a folder or a file into display labels.
 */
namespace Core.Desktop.Models;

public sealed class CloudBrowserItem(string name, string fullPath, bool isFolder, FileDescriptor? file)
{
    public string Name { get; } = name;

    public string FullPath { get; } = fullPath;

    public bool IsFolder { get; } = isFolder;

    public FileDescriptor? File { get; } = file;

    /// <summary>
    /// Folders show no size or date, and a file row whose File is null also shows empty labels
    /// instead of failing.
    /// </summary>
    public string TypeLabel => IsFolder ? "Dossier" : "Fichier";

    public string SizeLabel => IsFolder ? string.Empty : File?.SizeLabel ?? string.Empty;

    public string ModifiedLabel => IsFolder ? string.Empty : File?.ModifiedLabel ?? string.Empty;

    public string ActionLabel => IsFolder ? "Ouvrir" : "Télécharger";
}
