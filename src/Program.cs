/*
 * Desktop entry point that lets only one process per user run the app, opening a lock file and
 * then a named mutex. A later launch forwards its arguments over a named pipe and exits. The
 * primary process applies arguments from its own launch and from each pipe message through
 * ProcessArgs. ProcessArgs handles custom-scheme deep links and sync-folder CLI commands, and both
 * load, change and save settings through SettingsStore. Recognised CLI commands end the process
 * without opening a window; otherwise the Avalonia app starts. Failures anywhere are appended to
 * crash.log under the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Logging;

namespace Core.Desktop;

internal sealed class Program
{
    private const string GlobalMutexName = @"Global\CoreDesktopSingleInstance";
    private const string LocalMutexName = @"Local\CoreDesktopSingleInstance";
    private const string PipeName = "CoreDesktopSingleInstancePipe";
    private const string InstanceLockFile = "core.lock";

    /// <summary>
    /// Kept in a static field so the mutex, created already owned, stays referenced for the whole
    /// process lifetime.
    /// </summary>
    private static System.Threading.Mutex? _mutex;
    /// <summary>
    /// Open with FileShare.None for the life of the process; this open handle is what makes a
    /// second launch fail to open the same file.
    /// </summary>
    private static System.IO.FileStream? _instanceLock;

    /// <summary>
    /// Raised after a deep link has saved settings; when the link arrives over the pipe it fires on
    /// a thread-pool thread, not the UI thread.
    /// </summary>
    internal static event Action? SyncRequested;

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs first so startup.log exists before anything else can write to Trace.
        SetupLogging();

        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            LogException(eventArgs.ExceptionObject as Exception, "AppDomain.UnhandledException");
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            LogException(eventArgs.Exception, "TaskScheduler.UnobservedTaskException");
            // Marking it observed keeps a faulted, unawaited task from escalating after it has
            // been logged.
            eventArgs.SetObserved();
        };

        try
        {
            // A secondary instance has already forwarded its arguments at this point, so it just
            // exits.
            if (!EnsureSingleInstance(args))
            {
                return;
            }

            // The server starts only after this process's own arguments are applied, so pipe
            // messages are handled after them.
            ProcessArgs(args);
            StartPipeServer();

            // A recognised command such as "--add-sync C:\Docs" has already been applied, so the
            // process ends without building the UI.
            if (TryHandleCli(args))
            {
                return;
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LogException(ex, "Main");
        }
    }

    /// <summary>
    /// Returns false only when the lock file is held elsewhere or a mutex exists that this process
    /// did not create. If neither mutex name can be opened, the file lock alone decides.
    /// </summary>
    private static bool EnsureSingleInstance(string[] args)
    {
        // Try user-scoped inter-process file lock first (works across packaging styles).
        if (!TryAcquireInstanceLock())
        {
            SendArgsToPrimary(args);
            return false;
        }

        // Prefer Global so MSIX launches from other packages can still hand off.
        if (TryAcquireMutex(GlobalMutexName, out var mutex, out var isNewInstance) ||
            TryAcquireMutex(LocalMutexName, out mutex, out isNewInstance))
        {
            _mutex = mutex;
            // isNewInstance is false when another process created the mutex first, so this one
            // hands off its arguments and quits.
            if (!isNewInstance)
            {
                SendArgsToPrimary(args);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns true both when the lock is taken and when locking fails for a reason other than
    /// IOException, so only a sharing clash blocks startup.
    /// </summary>
    private static bool TryAcquireInstanceLock()
    {
        try
        {
            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                // Falls back to the temp folder when no application data folder is available, as
                // SetupLogging and LogException also do.
                baseFolder = Path.GetTempPath();
            }

            var dir = Path.Combine(baseFolder, "Core");
            Directory.CreateDirectory(dir);
            var lockPath = Path.Combine(dir, InstanceLockFile);
            // With FileShare.None, a second open of this path while the first handle is alive
            // throws IOException, which the catch below treats as "already running".
            _instanceLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Another process is holding the lock.
            return false;
        }
        catch (Exception ex)
        {
            // Best effort: do not block app startup if locking fails for unexpected reasons.
            LogException(ex, "InstanceLock");
            return true;
        }
    }

    /// <summary>
    /// True means a mutex handle was obtained, whether newly created or already existing; isOwner
    /// tells which. False means the name could not be used at all.
    /// </summary>
    private static bool TryAcquireMutex(string name, out System.Threading.Mutex? mutex, out bool isOwner)
    {
        mutex = null;
        isOwner = false;
        try
        {
            mutex = new System.Threading.Mutex(true, name, out isOwner);
            return true;
        }
        catch (Exception ex)
        {
            LogException(ex, "SingleInstance");
            return false;
        }
    }

    private static void StartPipeServer()
    {
        // Runs on the thread pool for the life of the process; each pass serves exactly one
        // client, since the server allows a single instance.
        System.Threading.Tasks.Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var server = new System.IO.Pipes.NamedPipeServerStream(
                        PipeName,
                        System.IO.Pipes.PipeDirection.In,
                        1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync().ConfigureAwait(false);
                    using var reader = new System.IO.StreamReader(server);
                    // One line per connection carries all arguments separated by '\0', as written
                    // by SendArgsToPrimary.
                    var payload = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        // Entries are trimmed and empty ones dropped, e.g. "--exclude\0 C:\tmp "
                        // becomes ["--exclude", "C:\tmp"].
                        ProcessArgs(payload.Split('\0', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    }
                }
                catch (Exception ex)
                {
                    // After a failure the loop creates a fresh server and waits again.
                    LogException(ex, "PipeServer");
                }
            }
        });
    }

    private static void SendArgsToPrimary(string[] args)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.None);
            // Waits up to 2000 ms for the primary's pipe; on timeout the error is logged and the
            // arguments are dropped.
            client.Connect(2000);
            using var writer = new System.IO.StreamWriter(client) { AutoFlush = true };
            var payload = string.Join('\0', args ?? Array.Empty<string>());
            // WriteLine adds the newline that ReadLineAsync on the server side waits for.
            writer.WriteLine(payload);
        }
        catch (Exception ex)
        {
            LogException(ex, "PipeClient");
        }
    }

    private static void ProcessArgs(string[] args)
    {
        try
        {
            // Both handlers look at the same arguments; a deep link and a CLI command are detected
            // independently.
            TryHandleDeepLink(args);
            TryHandleCli(args);
        }
        catch (Exception ex)
        {
            LogException(ex, "ProcessArgs");
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(LogEventLevel.Warning);

    private static void SetupLogging()
    {
        try
        {
            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Path.GetTempPath();
            }

            var logDir = Path.Combine(baseFolder, "Core", "logs");
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, "startup.log");
            // Avalonia's LogToTrace output at Warning and above also goes through Trace, so it
            // lands in this file too.
            System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(logPath));
            System.Diagnostics.Trace.AutoFlush = true;
            System.Diagnostics.Trace.WriteLine($"{DateTimeOffset.Now:O} Core startup");
        }
        catch
        {
            // Best effort only; avoid failing startup due to logging issues.
        }
    }

    /// <summary>
    /// Appends one timestamped line per exception to crash.log; null input and every write failure
    /// are silently ignored so logging can never throw.
    /// </summary>
    private static void LogException(Exception? ex, string source)
    {
        if (ex is null)
        {
            return;
        }

        try
        {
            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Path.GetTempPath();
            }

            var logDir = Path.Combine(baseFolder, "Core", "logs");
            Directory.CreateDirectory(logDir);
            var path = Path.Combine(logDir, "crash.log");
            var line = $"{DateTimeOffset.Now:O} [{source}] {ex}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
        catch
        {
            // Best effort only; do not throw from logger.
        }
    }

    /// <summary>
    /// Needs at least an action and a path; the action is trimmed and lower-cased, so "--ADD-SYNC"
    /// matches. Once matched it blocks on the async handler, which always reports true.
    /// </summary>
    private static bool TryHandleCli(string[] args)
    {
        if (args is null || args.Length < 2)
        {
            return false;
        }

        var action = args[0]?.Trim().ToLowerInvariant();
        if (action is not ("--add-sync" or "--remove-sync" or "--exclude" or "--include"))
        {
            return false;
        }

        var targetPath = args[1];
        return HandleCliAsync(action, targetPath).GetAwaiter().GetResult();
    }

    private static void TryHandleDeepLink(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return;
        }

        // Only the first argument starting with one of the three schemes, compared
        // case-insensitively, is used; the rest are ignored.
        var deepLink = args.FirstOrDefault(arg => arg.StartsWith("core://", StringComparison.OrdinalIgnoreCase)
            || arg.StartsWith("corecloud://", StringComparison.OrdinalIgnoreCase)
            || arg.StartsWith("sharecore://", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(deepLink))
        {
            return;
        }

        if (!Uri.TryCreate(deepLink, UriKind.Absolute, out var uri))
        {
            return;
        }

        var query = ParseQuery(uri.Query);
        var scopeRaw = query.TryGetValue("scope", out var scopeValue) ? scopeValue : string.Empty;
        // Scope depends on both the scheme and the "scope" query value; see NormalizeScope.
        var scope = NormalizeScope(scopeRaw, uri.Scheme);
        var tenant = query.TryGetValue("tenant", out var tenantValue) ? tenantValue?.Trim() : string.Empty;

        try
        {
            var config = new Models.AppConfig();
            var store = new Services.SettingsStore(config);
            var settings = store.LoadAsync().GetAwaiter().GetResult();
            var defaultSyncPath = config.DefaultSyncFolderPath;

            if (!string.IsNullOrWhiteSpace(scope))
            {
                settings.SyncScope = scope;
            }

            if (!string.IsNullOrWhiteSpace(tenant))
            {
                settings.TenantSlug = tenant;
                // Any non-empty tenant marks the account as pro.
                settings.IsProAccount = true;
            }

            if (string.Equals(scope, "sharecore", StringComparison.OrdinalIgnoreCase))
            {
                settings.IsProAccount = true;
            }

            // If user has no sync folder but default exists, register it once.
            if (settings.SyncFolders.Count == 0 && !string.IsNullOrWhiteSpace(defaultSyncPath))
            {
                var remotePrefix = Services.SettingsStore.CreateRemotePrefix("core", settings.SyncFolders);
                settings.SyncFolders.Add(new Models.SyncFolderEntry(defaultSyncPath, remotePrefix));
            }

            settings.OpenDriveOnNextStart = true;
            store.SaveAsync(settings).GetAwaiter().GetResult();
            // Fires only after a successful save; a failure above skips it and is logged.
            SyncRequested?.Invoke();
        }
        catch (Exception ex)
        {
            LogException(ex, "DeepLink");
        }
    }

    private static string NormalizeScope(string? scope, string scheme)
    {
        if (string.Equals(scheme, "sharecore", StringComparison.OrdinalIgnoreCase))
        {
            return "sharecore";
        }

        if (string.Equals(scheme, "corecloud", StringComparison.OrdinalIgnoreCase))
        {
            return "core";
        }

        if (string.IsNullOrWhiteSpace(scope))
        {
            return string.Empty;
        }

        // Public branding can call the Core workspace corecloud; normalize both aliases to the remote prefix.
        if (string.Equals(scope, "corecloud", StringComparison.OrdinalIgnoreCase))
        {
            return "core";
        }

        if (string.Equals(scope, "sharecore", StringComparison.OrdinalIgnoreCase))
        {
            return "sharecore";
        }

        return "core";
    }

    /// <summary>
    /// Keys are case-insensitive and a repeated key keeps its last value. Splitting on the first
    /// '=' only lets values contain '='; a key without '=' maps to an empty string. Example:
    /// "?Scope=core&amp;tenant=a%20b" gives scope "core" and tenant "a b".
    /// </summary>
    private static Dictionary<string, string?> ParseQuery(string query)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(query))
        {
            return result;
        }

        var trimmed = query.TrimStart('?');
        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Returns true on every path, so any recognised command counts as handled even when the path
    /// is empty, cannot be normalised, or saving fails.
    /// </summary>
    private static async Task<bool> HandleCliAsync(string? action, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return true;
        }

        // For add-sync and remove-sync a file path is turned into its folder; exclude and include
        // keep the exact path.
        var normalized = NormalizeCliPath(targetPath, action is "--add-sync" or "--remove-sync");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        try
        {
            var config = new Models.AppConfig();
            var store = new Services.SettingsStore(config);
            var settings = await store.LoadAsync();

            // Path matching follows the platform's usual file-system case rules: case-insensitive
            // on Windows, exact elsewhere.
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            switch (action)
            {
                case "--add-sync":
                    if (!settings.SyncFolders.Any(entry => string.Equals(entry.LocalPath, normalized, comparison)))
                    {
                        // The remote prefix is derived from the folder's own name and the existing
                        // entries.
                        var remotePrefix = Services.SettingsStore.CreateRemotePrefix(new DirectoryInfo(normalized).Name, settings.SyncFolders);
                        settings.SyncFolders.Add(new Models.SyncFolderEntry(normalized, remotePrefix));
                    }
                    break;
                case "--remove-sync":
                    settings.SyncFolders.RemoveAll(entry => string.Equals(entry.LocalPath, normalized, comparison));
                    break;
                case "--exclude":
                    if (!settings.ExcludedPaths.Any(path => string.Equals(path, normalized, comparison)))
                    {
                        settings.ExcludedPaths.Add(normalized);
                    }
                    break;
                case "--include":
                    settings.ExcludedPaths.RemoveAll(path => string.Equals(path, normalized, comparison));
                    break;
            }

            // Settings are saved even when the command changed nothing, such as adding a folder
            // already listed.
            await store.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            LogException(ex, "CLI");
        }

        return true;
    }

    private static string? NormalizeCliPath(string path, bool forFolder)
    {
        // Strips surrounding whitespace and then quotes, so "\"C:\Docs\\\"" becomes C:\Docs\
        // before normalisation.
        var trimmed = path.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return null;
        }

        try
        {
            if (forFolder && File.Exists(trimmed))
            {
                var dir = Path.GetDirectoryName(trimmed);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return null;
                }

                trimmed = dir;
            }

            // Makes the path absolute and drops a trailing separator, e.g. C:\Docs\ becomes
            // C:\Docs, so stored and compared paths line up; a root such as C:\ keeps its
            // separator.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
        }
        catch
        {
            // Any path error gives null, which the caller treats as nothing to do.
            return null;
        }
    }
}
