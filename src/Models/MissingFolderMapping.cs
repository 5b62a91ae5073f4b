/*
 * Describes a remote folder prefix that has no folder configured on this device.
 */
namespace Core.Desktop.Models;

public sealed record MissingFolderMapping(string RemotePrefix)
{
    public string Title => RemotePrefix;

    public string Description => $"Dossier cloud \"{RemotePrefix}\" non configuré sur cet appareil.";
}
