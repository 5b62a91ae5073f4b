/*
 * Lists eight dashboard sections, numbered zero (Overview) through seven (Settings) by declaration
 * order.
 */
namespace Core.Desktop.ViewModels
{
    public enum DashboardSection
    {
        Overview,
        Status,
        Sync,
        Activity,
        Cloud,
        Folders,
        Backup,
        Settings
    }
}
