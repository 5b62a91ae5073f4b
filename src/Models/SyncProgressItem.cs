/*
 * Observable row that tracks one path's sync action for UI binding. Action and Path are fixed at
 * construction, while Stage and Detail change through generated setters that raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.Desktop.Models;

public partial class SyncProgressItem : ObservableObject
{
    public SyncProgressItem(SyncAction action, string path)
    {
        Action = action;
        Path = path;
    }

    public SyncAction Action { get; }

    public string Path { get; }

    /// <summary>
    /// Any action not listed here, including undefined values, shows "OK".
    /// </summary>
    public string ActionLabel => Action switch
    {
        SyncAction.Upload => "Upload",
        SyncAction.Download => "Download",
        SyncAction.Conflict => "Conflit",
        SyncAction.Error => "Erreur",
        _ => "OK"
    };

    [ObservableProperty]
    private SyncProgressStage stage;

    public string StageLabel => Stage switch
    {
        SyncProgressStage.Started => "En cours",
        SyncProgressStage.Completed => "Terminé",
        SyncProgressStage.Skipped => "Ignoré",
        SyncProgressStage.Failed => "Erreur",
        _ => "En attente"
    };

    [ObservableProperty]
    private string detail = string.Empty;

    /// <summary>
    /// StageLabel is computed, so it is re-announced on every Stage change; otherwise bound labels
    /// would stay stale.
    /// </summary>
    partial void OnStageChanged(SyncProgressStage value) => OnPropertyChanged(nameof(StageLabel));
}
