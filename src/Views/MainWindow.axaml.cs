using Avalonia.Controls;
using Core.Desktop.Models;
using Core.Desktop.Services;
using Core.Desktop.ViewModels;

namespace Core.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        var config = new AppConfig();
        var authService = new AuthService(config, new TokenStore(config));
        var apiClient = new ApiClient(config);
        var driveService = new VirtualDriveService(config, authService);

        // Dialogs stay in the window because they need it as their owner. DataContext is set
        // before the constructor returns, because App reads it right after.
        DataContext = new MainWindowViewModel(
            new SettingsStore(config),
            authService,
            apiClient,
            new SyncService(config, apiClient),
            driveService,
            (tenant, email) => LoginWindow.ShowDialogAsync(this, tenant, email),
            (letters, preferred, label) => DriveLetterWindow.ShowDialogAsync(this, letters, preferred, label));

        Closed += (_, _) => driveService.Dispose();
        Icon = FirstRunWindow.LoadWindowIcon();
    }
}
