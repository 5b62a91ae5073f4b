/*
 * Projects two remote file stores into local folders through the Windows Cloud Files API, so that
 * remote files show up as placeholders that download on demand and local edits are sent back.
 * EnsureAsync is the entry point: under a one-slot gate it registers and connects one
 * VirtualDriveRoot per configured path (a default "core" scope and a "sharecore" scope). When a
 * token is present, it then lists the remote index to create placeholders and, for the share root
 * only, pre-hydrates and pins files. Each root answers FETCH_DATA callbacks by downloading the
 * whole file to a temp path and feeding the requested range back to the platform. Each root also
 * watches its folder to debounce uploads and forward deletes, while timed upload suppressions keep
 * files written by placeholder creation or fetching from being echoed back as uploads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Desktop.Models;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.Kernel32;

namespace Core.Desktop.Services;

/// <summary>
/// Holds at most one root per scope. EnsureAsync creates or reuses the roots, and Reset or Dispose
/// disconnects them.
/// </summary>
public sealed class VirtualDriveService : IDisposable
{
    private readonly AuthService _authService;
    /// <summary>
    /// Each root gets its own client, so tenant and sync-scope settings on one never affect the
    /// other.
    /// </summary>
    private readonly ApiClient _coreClient;
    private readonly ApiClient _shareCoreClient;
    /// <summary>
    /// A single permit serialises EnsureAsync callers, so two calls never register, replace or
    /// refresh roots at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private VirtualDriveRoot? _coreRoot;
    private VirtualDriveRoot? _shareRoot;
    /// <summary>
    /// The same provider identity is passed when registering both roots.
    /// </summary>
    private static readonly Guid ProviderId = Guid.Parse("0F0B53DE-5B1B-4E48-B9D5-4B0E47A1C3F9");
    private const string ProviderVersion = "1.1.4";

    public VirtualDriveService(AppConfig config, AuthService authService)
    {
        _authService = authService;
        _coreClient = new ApiClient(config);
        _shareCoreClient = new ApiClient(config);
        // The share client is tagged with the "sharecore" scope here and again on every
        // EnsureAsync call.
        _shareCoreClient.SetSyncScope("sharecore");
    }

    /// <summary>
    /// Returns null on success, or a user-facing message otherwise. Any exception raised once the
    /// gate is held becomes a message instead of propagating. For example, on Windows with a token
    /// and both paths set, both roots are ensured and refreshed (if requested), the share root is
    /// hydrated (if requested), and the result is null.
    /// </summary>
    public async Task<string?> EnsureAsync(
        string tenantSlug,
        string displayName,
        bool isProAccount,
        string? coreCloudRootPath,
        string? shareCoreRootPath,
        IReadOnlyCollection<string> shareCoreSpaceSlugs,
        bool refreshPlaceholders,
        bool hydrateShareCore,
        CancellationToken cancellationToken = default)
    {
        // Every Cloud Files call below is Windows-only, so other platforms get a message before
        // anything is touched.
        if (!OperatingSystem.IsWindows())
        {
            return "Drive virtuel disponible uniquement sur Windows.";
        }

        if (string.IsNullOrWhiteSpace(tenantSlug))
        {
            return "Tenant manquant pour le drive virtuel.";
        }

        // The token is read before taking the gate. Without a token, roots are still registered
        // and connected, but no remote listing is done, and the final result asks the user to sign
        // in.
        var accessToken = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
        var hasToken = !string.IsNullOrWhiteSpace(accessToken);

        // The tenant is applied on each call, so a tenant change takes effect for later requests
        // from both roots.
        _coreClient.SetTenantSlug(tenantSlug);
        _shareCoreClient.SetTenantSlug(tenantSlug);
        _shareCoreClient.SetSyncScope("sharecore");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A blank path leaves any existing root for that scope in place rather than removing
            // it.
            if (!string.IsNullOrWhiteSpace(coreCloudRootPath))
            {
                // EnsureRoot hands back the same instance when the path is unchanged, so repeated
                // calls don't re-register or reconnect.
                _coreRoot = EnsureRoot(_coreRoot, coreCloudRootPath, "core",
                    BuildCoreCloudLabel(displayName, tenantSlug, isProAccount), _coreClient);
            }

            if (!string.IsNullOrWhiteSpace(shareCoreRootPath))
            {
                _shareRoot = EnsureRoot(_shareRoot, shareCoreRootPath, "sharecore", BuildShareCoreLabel(tenantSlug), _shareCoreClient);
            }

            // The core root is refreshed with null slugs, so the whole remote index becomes
            // placeholders.
            if (hasToken && refreshPlaceholders && _coreRoot != null)
            {
                await _coreRoot.RefreshPlaceholdersAsync(accessToken!, null, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (hasToken && refreshPlaceholders && _shareRoot != null)
            {
                // The share root passes the slugs both to filter the index and to create each slug
                // as a top-level folder.
                await _shareRoot.RefreshPlaceholdersAsync(accessToken!, shareCoreSpaceSlugs, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only the share root is hydrated. Its files are downloaded ahead of time and pinned
            // rather than fetched on first open.
            if (hasToken && hydrateShareCore && _shareRoot != null)
            {
                await _shareRoot.HydratePlaceholdersAsync(accessToken!, shareCoreSpaceSlugs, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Covers registration, connection, listing and placeholder failures alike, with the
            // exception text appended.
            return $"Drive virtuel indisponible: {ex.Message}";
        }
        finally
        {
            _gate.Release();
        }

        // Reached after any successful run. Missing credentials still produce a message even
        // though the roots may now exist.
        return hasToken ? null : "Connectez-vous pour activer le drive virtuel.";
    }

    /// <summary>
    /// Disconnects without taking the gate. Because both fields are cleared, the next EnsureAsync
    /// builds fresh roots instead of reusing disposed ones.
    /// </summary>
    public void Reset()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        DisconnectRoot(_coreRoot);
        DisconnectRoot(_shareRoot);
        _coreRoot = null;
        _shareRoot = null;
    }

    public void Dispose()
    {
        Reset();
        // The gate is disposed only after the roots are torn down.
        _gate.Dispose();
    }

    /// <summary>
    /// Path comparison ignores case, so "C:\Drive" and "c:\drive" reuse the same root. For a
    /// different path, the old root is disposed (disconnected, watcher stopped) before the new
    /// folder is created, registered and connected. Any failure throws to EnsureAsync.
    /// </summary>
    private VirtualDriveRoot EnsureRoot(
        VirtualDriveRoot? existing,
        string rootPath,
        string scope,
        string label,
        ApiClient apiClient)
    {
        if (existing != null && string.Equals(existing.RootPath, rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        existing?.Dispose();
        // Creating an already existing directory does nothing, so this is harmless on later runs.
        Directory.CreateDirectory(rootPath);
        RegisterSyncRoot(rootPath, label);
        var root = new VirtualDriveRoot(scope, label, rootPath, apiClient, _authService);
        root.Connect();
        return root;
    }

    /// <summary>
    /// Registers the folder as a sync root with progressive hydration. Only a FETCH_DATA callback
    /// is later connected, so placeholders come solely from RefreshPlaceholdersAsync.
    /// </summary>
    private static void RegisterSyncRoot(string rootPath, string label)
    {
        var registration = new CF_SYNC_REGISTRATION
        {
            StructSize = (uint)Marshal.SizeOf<CF_SYNC_REGISTRATION>(),
            ProviderName = label,
            ProviderVersion = ProviderVersion,
            ProviderId = ProviderId,
        };

        var policies = new CF_SYNC_POLICIES
        {
            StructSize = (uint)Marshal.SizeOf<CF_SYNC_POLICIES>(),
            Hydration = new CF_HYDRATION_POLICY
            {
                Primary = CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_PROGRESSIVE,
                Modifier = CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_NONE,
            },
            Population = new CF_POPULATION_POLICY
            {
                Primary = CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_PARTIAL,
                Modifier = CF_POPULATION_POLICY_MODIFIER.CF_POPULATION_POLICY_MODIFIER_NONE,
            },
            InSync = CF_INSYNC_POLICY.CF_INSYNC_POLICY_NONE,
            HardLink = CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE,
        };

        var hr = CldApi.CfRegisterSyncRoot(rootPath, ref registration, ref policies, CF_REGISTER_FLAGS.CF_REGISTER_FLAG_NONE);
        // ERROR_ALREADY_EXISTS counts as success, so registering the same folder again on each
        // start doesn't fail. Every other failure throws.
        if (hr.Failed && hr != HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_ALREADY_EXISTS))
        {
            throw new InvalidOperationException($"Enregistrement du drive impossible ({hr}).");
        }
    }

    /// <summary>
    /// Accepts null, so Reset can call it for scopes that were never configured.
    /// </summary>
    private static void DisconnectRoot(VirtualDriveRoot? root)
    {
        if (root == null)
        {
            return;
        }
        root.Dispose();
    }

    /// <summary>
    /// The label is used as the sync root's provider name. For example, displayName "User" with
    /// tenant "acme" gives "CoreCloud - User - acme" for a pro account and "CoreCloud - User"
    /// otherwise.
    /// </summary>
    private static string BuildCoreCloudLabel(string displayName, string tenantSlug, bool isProAccount)
    {
        var label = $"CoreCloud - {displayName}";
        if (!isProAccount || string.IsNullOrWhiteSpace(tenantSlug))
        {
            return label;
        }

        return $"{label} - {tenantSlug}";
    }

    private static string BuildShareCoreLabel(string tenantSlug)
    {
        // For example, tenant "acme" gives "ShareCore - acme".
        return $"ShareCore - {tenantSlug}";
    }

    /// <summary>
    /// One connected sync root. Connect registers the fetch callback and starts the watcher, and
    /// Dispose reverses both. Placeholder identities are remote paths, which link creation, fetch
    /// and upload together.
    /// </summary>
    private sealed class VirtualDriveRoot : IDisposable
    {
        private readonly string _scope;
        private readonly string _label;
        private readonly ApiClient _apiClient;
        private readonly AuthService _authService;
        private FileSystemWatcher? _watcher;
        /// <summary>
        /// Valid only between a successful Connect and Dispose. It is passed back to
        /// CfDisconnectSyncRoot.
        /// </summary>
        private CF_CONNECTION_KEY _connectionKey;
        /// <summary>
        /// Keeping the delegate in a field keeps it reachable while native code holds a pointer to
        /// it. Being non-null also marks the root as connected.
        /// </summary>
        private CF_CALLBACK? _callback;
        /// <summary>
        /// Keyed by remote path, ignoring case. Each entry is the token source of the latest
        /// debounced upload for that path.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingUploads =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps remote paths to the time until which watcher events for them must not trigger an
        /// upload.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _uploadSuppressions =
            new(StringComparer.OrdinalIgnoreCase);

        public VirtualDriveRoot(string scope, string label, string rootPath, ApiClient apiClient, AuthService authService)
        {
            _scope = scope;
            _label = label;
            RootPath = rootPath;
            _apiClient = apiClient;
            _authService = authService;
        }

        public string RootPath { get; }

        public void Connect()
        {
            // Makes Connect idempotent. A second call neither reconnects nor starts another
            // watcher.
            if (_callback != null)
            {
                return;
            }

            _callback = HandleCallback;
            // The registration list must end with the END marker so the API knows where it stops.
            CF_CALLBACK_REGISTRATION[] callbacks =
            [
                new()
                {
                    Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
                    Callback = _callback,
                },
                CF_CALLBACK_REGISTRATION.CF_CALLBACK_REGISTRATION_END,
            ];

            var hr = CldApi.CfConnectSyncRoot(RootPath, callbacks, default, CF_CONNECT_FLAGS.CF_CONNECT_FLAG_NONE, out _connectionKey);
            if (hr.Failed)
            {
                throw new InvalidOperationException($"Connexion au drive {_label} impossible ({hr}).");
            }

            // The watcher starts only after the connection succeeded, because a failed connect
            // throws first.
            StartWatcher();
        }

        /// <summary>
        /// Fetches the remote index, filters it by slug for the share scope, adds every ancestor
        /// directory, then creates the placeholders. If the filtered list is empty, nothing is
        /// created, not even the slug folders.
        /// </summary>
        public async Task RefreshPlaceholdersAsync(
            string accessToken,
            IReadOnlyCollection<string>? shareCoreSpaceSlugs,
            CancellationToken cancellationToken)
        {
            var index = await _apiClient.GetRemoteIndexAsync(accessToken, cancellationToken).ConfigureAwait(false);
            var items = FilterIndex(index, shareCoreSpaceSlugs);
            if (items.Count == 0)
            {
                return;
            }

            // Slug folders are passed only for the share scope, so they exist as top-level
            // directories even when they only contain nested files.
            var placeholders = BuildPlaceholders(items, _scope == "sharecore" ? shareCoreSpaceSlugs : null);
            CreatePlaceholders(placeholders);
        }

        /// <summary>
        /// Downloads and pins every non-empty file of the filtered index. Cancellation is checked
        /// only between files, and a failing file doesn't stop the ones after it.
        /// </summary>
        public async Task HydratePlaceholdersAsync(
            string accessToken,
            IReadOnlyCollection<string>? shareCoreSpaceSlugs,
            CancellationToken cancellationToken)
        {
            var index = await _apiClient.GetRemoteIndexAsync(accessToken, cancellationToken).ConfigureAwait(false);
            var items = FilterIndex(index, shareCoreSpaceSlugs)
                .Where(item => item.Size > 0)
                .ToList();

            if (items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Index paths use forward slashes and are converted before joining with the root.
                var localPath = Path.Combine(RootPath, ToWindowsPath(item.Path));
                try
                {
                    await HydrateFileAsync(localPath, item.Size).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Does nothing if the root never connected. Otherwise it disconnects, clears the connected
        /// flag and stops the watcher, which also cancels pending uploads.
        /// </summary>
        public void Dispose()
        {
            if (_callback == null)
            {
                return;
            }

            CldApi.CfDisconnectSyncRoot(_connectionKey);
            _callback = null;
            StopWatcher();
        }

        /// <summary>
        /// Runs on a platform thread. It only decodes the identity (the UTF-8 remote path stored at
        /// placeholder creation) and passes the work to the thread pool, so the callback returns at
        /// once. The transfer is completed later with the copied keys.
        /// </summary>
        private void HandleCallback(in CF_CALLBACK_INFO callbackInfo, in CF_CALLBACK_PARAMETERS callbackParameters)
        {
            var remotePath = GetIdentityPath(callbackInfo.FileIdentity, callbackInfo.FileIdentityLength);
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                // Without an identity there is no file to download, so the request is failed right
                // away.
                _ = CompleteWithErrorAsync(callbackInfo, callbackParameters.FetchData, Win32Error.ERROR_INVALID_DATA);
                return;
            }

            // Keys, offset and length are copied into a record, so the background task never reads
            // the callback structures after this method returns.
            var request = new FetchRequest(
                remotePath,
                callbackInfo.ConnectionKey,
                callbackInfo.TransferKey,
                callbackInfo.RequestKey,
                callbackParameters.FetchData.RequiredFileOffset,
                callbackParameters.FetchData.RequiredLength);

            _ = Task.Run(() => HandleFetchAsync(request));
        }

        /// <summary>
        /// Downloads the whole file to a unique temp file and then streams only the requested
        /// range. The temp file is deleted in every case.
        /// </summary>
        private async Task HandleFetchAsync(FetchRequest request)
        {
            var accessToken = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                await CompleteWithErrorAsync(request, Win32Error.ERROR_ACCESS_DENIED).ConfigureAwait(false);
                return;
            }

            // Writing fetched data into the placeholder can raise watcher events. A 30-second
            // suppression keeps them from queuing an upload of the file just received.
            SuppressUpload(request.RemotePath, TimeSpan.FromSeconds(30));
            // The "N" format gives 32 hex digits with no dashes, so parallel fetches never share a
            // temp file.
            var tempPath = Path.Combine(Path.GetTempPath(), "corecloud-cache", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);

            try
            {
                await _apiClient.DownloadFileAsync(accessToken, request.RemotePath, tempPath).ConfigureAwait(false);
                await TransferFileAsync(tempPath, request).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any download or transfer failure completes the request with a generic cloud-file
                // error, so the platform doesn't wait indefinitely.
                await CompleteWithErrorAsync(request, Win32Error.ERROR_CLOUD_FILE_UNSUCCESSFUL).ConfigureAwait(false);
            }
            finally
            {
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// Sends the requested range in chunks of up to 4 MiB. For example, offset 0 and length 10
        /// MiB on a 10 MiB file give transfers of 4, 4 and 2 MiB at offsets 0, 4 MiB and 8 MiB. An
        /// offset at or past the end completes with ERROR_HANDLE_EOF.
        /// </summary>
        private async Task TransferFileAsync(string filePath, FetchRequest request)
        {
            await using var stream = File.OpenRead(filePath);
            if (stream.Length <= request.RequiredOffset)
            {
                await CompleteWithErrorAsync(request, Win32Error.ERROR_HANDLE_EOF).ConfigureAwait(false);
                return;
            }

            stream.Seek(request.RequiredOffset, SeekOrigin.Begin);
            // The requested length can exceed what the file holds, so it is clamped to the bytes
            // after the offset.
            var remaining = Math.Min(request.RequiredLength, stream.Length - request.RequiredOffset);
            // The buffer is sized to the range up to a 4 MiB cap, so a 100 KB request allocates
            // only 100 KB.
            var buffer = new byte[Math.Min(4 * 1024 * 1024, (int)Math.Min(remaining, int.MaxValue))];

            var offset = request.RequiredOffset;
            while (remaining > 0)
            {
                var toRead = (int)Math.Min(remaining, buffer.Length);
                var read = await stream.ReadAsync(buffer.AsMemory(0, toRead)).ConfigureAwait(false);
                // A short read ends the loop early.
                if (read <= 0)
                {
                    break;
                }

                // CfExecute takes a raw pointer, so each chunk is copied to unmanaged memory,
                // which is freed right after its call.
                var bufferPtr = Marshal.AllocHGlobal(read);
                try
                {
                    Marshal.Copy(buffer, 0, bufferPtr, read);
                    var info = new CF_OPERATION_INFO
                    {
                        StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
                        Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                        ConnectionKey = request.ConnectionKey,
                        TransferKey = request.TransferKey,
                        RequestKey = request.RequestKey,
                    };

                    // A completion status of 0 reports this chunk as successful. Offset and length
                    // tell the platform where the bytes belong.
                    var param = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERDATA
                    {
                        Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE,
                        CompletionStatus = 0,
                        Buffer = bufferPtr,
                        Offset = offset,
                        Length = (uint)read,
                    });

                    var hr = CldApi.CfExecute(ref info, ref param);
                    if (hr.Failed)
                    {
                        // A rejected chunk fails the whole request, and no more chunks are sent.
                        await CompleteWithErrorAsync(request, Win32Error.ERROR_CLOUD_FILE_UNSUCCESSFUL).ConfigureAwait(false);
                        break;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(bufferPtr);
                }

                remaining -= read;
                offset += read;
            }
        }

        /// <summary>
        /// Used on the callback thread before a FetchRequest exists. The remote path stays empty
        /// because completion only needs the keys and offset.
        /// </summary>
        private static async Task CompleteWithErrorAsync(CF_CALLBACK_INFO callbackInfo, CF_CALLBACK_PARAMETERS.FETCHDATA fetchData, Win32Error error)
        {
            var request = new FetchRequest(
                string.Empty,
                callbackInfo.ConnectionKey,
                callbackInfo.TransferKey,
                callbackInfo.RequestKey,
                fetchData.RequiredFileOffset,
                fetchData.RequiredLength);

            await CompleteWithErrorAsync(request, error).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports failure as a TRANSFER_DATA operation with no buffer, zero length and the Win32
        /// error as its completion status. It runs synchronously, and the result of CfExecute isn't
        /// checked.
        /// </summary>
        private static Task CompleteWithErrorAsync(FetchRequest request, Win32Error error)
        {
            var info = new CF_OPERATION_INFO
            {
                StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
                Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
                ConnectionKey = request.ConnectionKey,
                TransferKey = request.TransferKey,
                RequestKey = request.RequestKey,
            };

            var param = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERDATA
            {
                Flags = CF_OPERATION_TRANSFER_DATA_FLAGS.CF_OPERATION_TRANSFER_DATA_FLAG_NONE,
                CompletionStatus = (NTStatus)error,
                Buffer = IntPtr.Zero,
                Offset = request.RequiredOffset,
                Length = 0,
            });

            CldApi.CfExecute(ref info, ref param);
            return Task.CompletedTask;
        }

        /// <summary>
        /// For the share scope with at least one slug, only files under some slug are kept. In
        /// every other case the whole index passes through.
        /// </summary>
        private List<PlaceholderEntry> FilterIndex(
            IReadOnlyDictionary<string, FileDescriptor> index,
            IReadOnlyCollection<string>? shareCoreSpaceSlugs)
        {
            var entries = new List<PlaceholderEntry>();
            foreach (var file in index.Values)
            {
                if (_scope == "sharecore" && shareCoreSpaceSlugs is { Count: > 0 })
                {
                    if (!shareCoreSpaceSlugs.Any(space => IsUnderPrefix(file.Path, space)))
                    {
                        continue;
                    }
                }

                entries.Add(new PlaceholderEntry(file.Path, file.Size, file.ModifiedUtc));
            }

            return entries;
        }

        /// <summary>
        /// A blank prefix matches nothing. For example, " /team/ " trims to "team", which matches
        /// "team" and "team/a.txt" but not "teamwork/a.txt", because of the trailing slash check.
        /// </summary>
        private static bool IsUnderPrefix(string path, string prefix)
        {
            var trimmed = prefix.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (path.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var prefixWithSlash = trimmed + "/";
            return path.StartsWith(prefixWithSlash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the given root folders plus every ancestor folder of each file. For example,
        /// "a/b/c.txt" adds "a" and "a/b". Folders come first, ordered by length, so each parent is
        /// created before its children, followed by the files.
        /// </summary>
        private List<PlaceholderCreate> BuildPlaceholders(
            IReadOnlyList<PlaceholderEntry> items,
            IReadOnlyCollection<string>? rootDirectories)
        {
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rootDirectories != null)
            {
                foreach (var rootDirectory in rootDirectories)
                {
                    // Slugs are trimmed of spaces and slashes the same way IsUnderPrefix trims
                    // them.
                    var trimmed = rootDirectory?.Trim().Trim('/');
                    if (string.IsNullOrWhiteSpace(trimmed))
                    {
                        continue;
                    }

                    directories.Add(trimmed);
                }
            }

            foreach (var item in items)
            {
                // Separators are normalised only for collecting folders. File entries below keep
                // the index path unchanged.
                var normalized = item.Path.Replace('\\', '/').Trim('/');
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    continue;
                }

                var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var current = string.Empty;
                // Stops before the last part, so the file name itself never becomes a folder.
                for (var i = 0; i < parts.Length - 1; i++)
                {
                    current = string.IsNullOrWhiteSpace(current)
                        ? parts[i]
                        : $"{current}/{parts[i]}";
                    directories.Add(current);
                }
            }

            var entries = new List<PlaceholderCreate>();
            foreach (var dir in directories.OrderBy(path => path.Length))
            {
                // Folder placeholders have size 0. BuildMetadata uses only the folder flag and
                // size.
                entries.Add(new PlaceholderCreate(dir, true, 0, DateTimeOffset.UtcNow));
            }

            foreach (var item in items)
            {
                entries.Add(new PlaceholderCreate(item.Path, false, item.Size, item.ModifiedUtc));
            }

            return entries;
        }

        /// <summary>
        /// Creates placeholders 256 at a time, so 600 entries become batches of 256, 256 and 88.
        /// Identity buffers of each batch are freed after its call, even when it throws.
        /// </summary>
        private void CreatePlaceholders(IReadOnlyList<PlaceholderCreate> placeholders)
        {
            if (placeholders.Count == 0)
            {
                return;
            }

            const int batchSize = 256;
            for (var offset = 0; offset < placeholders.Count; offset += batchSize)
            {
                var batch = placeholders.Skip(offset).Take(batchSize).ToList();
                var infos = new CF_PLACEHOLDER_CREATE_INFO[batch.Count];
                var buffers = new List<IntPtr>();

                try
                {
                    for (var i = 0; i < batch.Count; i++)
                    {
                        var entry = batch[i];
                        // Suppressed before creation, so the watcher's Created events for new
                        // placeholders don't queue uploads during the 15-second window.
                        SuppressUpload(entry.Path, TimeSpan.FromSeconds(15));
                        // The identity is the UTF-8 remote path, which GetIdentityPath decodes
                        // when the file is fetched.
                        var identityBytes = Encoding.UTF8.GetBytes(entry.Path);
                        var identityPtr = Marshal.AllocHGlobal(identityBytes.Length);
                        buffers.Add(identityPtr);
                        Marshal.Copy(identityBytes, 0, identityPtr, identityBytes.Length);

                        infos[i] = new CF_PLACEHOLDER_CREATE_INFO
                        {
                            RelativeFileName = ToWindowsPath(entry.Path),
                            FileIdentity = identityPtr,
                            FileIdentityLength = (uint)identityBytes.Length,
                            Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
                            FsMetadata = BuildMetadata(entry),
                        };
                    }

                    // Every entry is tried and reports its own Result. Entries left by an earlier
                    // refresh report ERROR_ALREADY_EXISTS and are kept as they are. Any other
                    // failure throws, but earlier batches stay created. EnsureAsync turns the
                    // exception into its error message.
                    var hr = CldApi.CfCreatePlaceholders(RootPath, infos, (uint)infos.Length, CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, out _);
                    var alreadyExists = HRESULT.HRESULT_FROM_WIN32(Win32Error.ERROR_ALREADY_EXISTS);
                    // If no entry reports its own failure, the overall result is checked instead.
                    // For example, a batch where two entries report ERROR_ALREADY_EXISTS and the
                    // rest succeed doesn't throw.
                    if (hr.Failed && infos.Select(info => info.Result).Where(result => result.Failed).DefaultIfEmpty(hr)
                            .Any(result => result != alreadyExists))
                    {
                        throw new InvalidOperationException($"Création des placeholders impossible ({hr}).");
                    }
                }
                finally
                {
                    foreach (var ptr in buffers)
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the attributes and the size. Folders get the directory attribute and size 0,
        /// and files get the archive attribute and their index size. Timestamps are left unset.
        /// </summary>
        private static CF_FS_METADATA BuildMetadata(PlaceholderCreate entry)
        {
            var attributes = entry.IsDirectory ? FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY : FileFlagsAndAttributes.FILE_ATTRIBUTE_ARCHIVE;
            var basicInfo = new FILE_BASIC_INFO
            {
                FileAttributes = attributes,
            };

            return new CF_FS_METADATA
            {
                FileSize = entry.IsDirectory ? 0 : entry.Size,
                BasicInfo = basicInfo,
            };
        }

        /// <summary>
        /// Returns null for a null pointer or a zero length, which HandleCallback answers with
        /// ERROR_INVALID_DATA.
        /// </summary>
        private static string? GetIdentityPath(IntPtr identityPtr, uint length)
        {
            if (identityPtr == IntPtr.Zero || length == 0)
            {
                return null;
            }

            var buffer = new byte[length];
            Marshal.Copy(identityPtr, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }

        private static string ToWindowsPath(string path)
        {
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// Any error from the check or the delete is swallowed, so cleanup never masks the fetch
        /// outcome.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Holds everything needed to complete a fetch after the callback has returned.
        /// </summary>
        private sealed record FetchRequest(
            string RemotePath,
            CF_CONNECTION_KEY ConnectionKey,
            CF_TRANSFER_KEY TransferKey,
            CF_REQUEST_KEY RequestKey,
            long RequiredOffset,
            long RequiredLength);

        private sealed record PlaceholderEntry(string Path, long Size, DateTimeOffset ModifiedUtc);

        private sealed record PlaceholderCreate(string Path, bool IsDirectory, long Size, DateTimeOffset ModifiedUtc);

        /// <summary>
        /// Watches the whole tree for file-name, size and last-write changes. Directory-name
        /// changes aren't in the filter.
        /// </summary>
        private void StartWatcher()
        {
            if (_watcher != null)
            {
                return;
            }

            _watcher = new FileSystemWatcher(RootPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            _watcher.Created += OnFileChanged;
            _watcher.Changed += OnFileChanged;
            _watcher.Renamed += OnFileRenamed;
            _watcher.Deleted += OnFileDeleted;
            _watcher.EnableRaisingEvents = true;
        }

        private void StopWatcher()
        {
            if (_watcher == null)
            {
                return;
            }

            // Events are switched off before unsubscribing and disposing. Pending uploads are then
            // cancelled, and all suppressions are forgotten.
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnFileChanged;
            _watcher.Changed -= OnFileChanged;
            _watcher.Renamed -= OnFileRenamed;
            _watcher.Deleted -= OnFileDeleted;
            _watcher.Dispose();
            _watcher = null;

            foreach (var cts in _pendingUploads.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }

            _pendingUploads.Clear();
            _uploadSuppressions.Clear();
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // The Created and Changed handlers share this method, so only those two change types
            // go on.
            if (e.ChangeType is not (WatcherChangeTypes.Created or WatcherChangeTypes.Changed))
            {
                return;
            }

            QueueUpload(e.FullPath);
        }

        /// <summary>
        /// A rename uploads the file under its new path and deletes the old remote path. The two
        /// steps run independently of each other.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            QueueUpload(e.FullPath);
            _ = DeleteRemoteAsync(e.OldFullPath);
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            _ = DeleteRemoteAsync(e.FullPath);
        }

        /// <summary>
        /// Debounces uploads per remote path. Each event cancels the pending one and waits 2
        /// seconds again, so a Changed at t=0 and another at t=1s lead to a single upload at about
        /// t=3s. Suppressed paths are skipped.
        /// </summary>
        private void QueueUpload(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            var remotePath = BuildRemotePath(fullPath);
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return;
            }

            if (IsSuppressed(remotePath))
            {
                return;
            }

            if (_pendingUploads.TryGetValue(remotePath, out var existing))
            {
                existing.Cancel();
                existing.Dispose();
            }

            var cts = new CancellationTokenSource();
            _pendingUploads[remotePath] = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), cts.Token).ConfigureAwait(false);
                    await UploadFileAsync(fullPath, remotePath, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Removes the entry only while it still maps to this token source, so a newer
                    // pending upload for the same path stays in place.
                    _pendingUploads.TryRemove(new KeyValuePair<string, CancellationTokenSource>(remotePath, cts));
                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Skips files that no longer exist, folders, and calls made without a token. Otherwise it
        /// sends the SHA-256 hash, size and last write time along with both paths.
        /// </summary>
        private async Task UploadFileAsync(string fullPath, string remotePath, CancellationToken cancellationToken)
        {
            if (!File.Exists(fullPath))
            {
                return;
            }

            var info = new FileInfo(fullPath);
            // Created and Changed events also fire for folders, which are never uploaded.
            if ((info.Attributes & FileAttributes.Directory) != 0)
            {
                return;
            }

            var accessToken = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            var hash = await ComputeHashAsync(fullPath, cancellationToken).ConfigureAwait(false);
            var descriptor = new LocalFileDescriptor(
                fullPath,
                remotePath,
                hash,
                info.Length,
                info.LastWriteTimeUtc);

            await _apiClient.UploadFileAsync(accessToken, descriptor, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike uploads, deletes aren't suppressed or debounced. API errors are ignored.
        /// </summary>
        private async Task DeleteRemoteAsync(string fullPath)
        {
            var remotePath = BuildRemotePath(fullPath);
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return;
            }

            var accessToken = await _authService.GetAccessTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return;
            }

            try
            {
                await _apiClient.DeleteFileAsync(accessToken, remotePath).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        private static async Task<string> ComputeHashAsync(string fullPath, CancellationToken cancellationToken)
        {
            // Opening with FileShare.ReadWrite allows hashing while another process still has the
            // file open for writing.
            await using var stream = File.Open(fullPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
            using var sha = SHA256.Create();
            var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // Gives lowercase hex, 64 characters for a SHA-256 hash.
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// For example, root "C:\Drive" and "C:\Drive\docs\a.txt" give "docs/a.txt". "C:\Drive2\x"
        /// passes the prefix test, but its relative path starts with "..", so it is rejected.
        /// </summary>
        private string? BuildRemotePath(string fullPath)
        {
            if (!fullPath.StartsWith(RootPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var relative = Path.GetRelativePath(RootPath, fullPath);
            if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith("..", StringComparison.Ordinal))
            {
                return null;
            }

            var normalized = relative.Replace('\\', '/').Trim('/');
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        private void SuppressUpload(string? remotePath, TimeSpan duration)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
            {
                return;
            }

            // A later call overwrites the expiry, so the latest window wins.
            _uploadSuppressions[remotePath] = DateTimeOffset.UtcNow.Add(duration);
        }

        /// <summary>
        /// Expired entries are removed when they are checked, so the dictionary doesn't keep stale
        /// paths that are still watched.
        /// </summary>
        private bool IsSuppressed(string remotePath)
        {
            if (!_uploadSuppressions.TryGetValue(remotePath, out var until))
            {
                return false;
            }

            if (until > DateTimeOffset.UtcNow)
            {
                return true;
            }

            _uploadSuppressions.TryRemove(remotePath, out _);
            return false;
        }

        /// <summary>
        /// Opens the placeholder with an oplock, hydrates it from offset 0 over the given length,
        /// then pins it so it stays on disk. The results of hydrate and pin aren't checked.
        /// </summary>
        private static async Task HydrateFileAsync(string path, long length)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var oplockResult = CldApi.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle);
            if (oplockResult.Failed)
            {
                return;
            }

            using (handle)
            {
                HFILE hfile = handle.DangerousGetHandle();
                CldApi.CfHydratePlaceholder(hfile, 0, length, CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE, IntPtr.Zero);
                CldApi.CfSetPinState(hfile, CF_PIN_STATE.CF_PIN_STATE_PINNED, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
            }

            // Nothing here waits. This line only keeps the method awaitable.
            await Task.CompletedTask;
        }
    }
}
