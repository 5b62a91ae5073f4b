using System.Reflection;
using Microsoft.Win32;

namespace Core.Desktop.Services;

/// <summary>
/// Starts the program at the user's log-in: the Run key on Windows, an XDG autostart entry
/// elsewhere.
/// </summary>
public sealed class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _appName;

    public StartupManager(string appName)
    {
        _appName = appName;
    }

    public void SetEnabled(bool enabled)
    {
        var command = string.Join(' ', GetLaunchCommand().Select(part => $"\"{part}\""));
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
            {
                key.SetValue(_appName, command);
            }
            else
            {
                key.DeleteValue(_appName, false);
            }

            return;
        }

        var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrWhiteSpace(configHome))
        {
            configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        }

        var entryPath = Path.Combine(configHome, "autostart", $"{_appName}.desktop");
        if (!enabled)
        {
            if (File.Exists(entryPath))
            {
                File.Delete(entryPath);
            }

            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(entryPath)!);
        File.WriteAllText(entryPath,
            $"[Desktop Entry]\nType=Application\nName={_appName}\nExec={command}\nX-GNOME-Autostart-enabled=true\n");
    }

    /// <summary>
    /// The running executable; under the dotnet host, the host and the program's assembly.
    /// </summary>
    private static IEnumerable<string> GetLaunchCommand()
    {
        var processPath = Environment.ProcessPath ?? string.Empty;
        yield return processPath;
        if (Path.GetFileNameWithoutExtension(processPath) == "dotnet")
        {
            yield return Assembly.GetEntryAssembly()?.Location ?? string.Empty;
        }
    }
}
