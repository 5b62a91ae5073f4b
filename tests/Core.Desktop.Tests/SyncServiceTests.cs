/*
 * Integration tests run SyncService against the stub API and check both sides of each sync:
 * uploads appear under the stub's tenant data directory, downloads land in local folders, and the
 * summary, progress events and saved sync state match. Each test instance gets a fresh config, its
 * own temp root and a random prefix that every folder entry maps to, so tests never see each
 * other's remote files. Changes from another device go straight through ApiClient.UploadFileAsync.
 * The sign-in token is fetched once and reused.
 */
using Core.Desktop.Models;
using Core.Desktop.Services;

namespace Core.Desktop.Tests;

/// <summary>
/// Each test syncs its own folders against the stub API as alice, tenant "acme", scope "core".
/// </summary>
public class SyncServiceTests
{
    private readonly AppConfig _config = TestSupport.FreshConfig();
    /// <summary>
    /// SyncService receives this same client together with _config, while the client itself is
    /// built from a separate AppConfig instance.
    /// </summary>
    private readonly ApiClient _api = new(new AppConfig());
    private readonly string _root = TestSupport.NewDirectory();
    /// <summary>
    /// The "N" format drops the hyphens, so this is "t" plus eight hex digits; it is the remote
    /// folder for every entry built by Settings and the first segment of every remote path.
    /// </summary>
    private readonly string _prefix = "t" + Guid.NewGuid().ToString("N")[..8];
    private string _token = string.Empty;

    public SyncServiceTests()
    {
        _api.SetTenantSlug("acme");
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// With an empty path this yields the prefix folder itself, which the partial-file check
    /// searches.
    /// </summary>
    private string RemoteFile(string path) => Path.Combine(TestSupport.DataDirectory, "tenants", "acme", "core", _prefix, path);

    /// <summary>
    /// The assignment inside the conditional stores the token, so only the first call signs in.
    /// </summary>
    private async Task<string> TokenAsync() => _token.Length > 0 ? _token : _token = await TestSupport.SignInAsync(_config);

    private async Task<SyncSummary> SyncAsync(AppSettings settings, List<SyncProgressEvent>? events = null)
    {
        // A new SyncService is built for each run, so only what is persisted through _config, such
        // as the file at SyncStatePath, carries over between runs.
        return await new SyncService(_config, _api).SyncAsync(await TokenAsync(), settings, new InlineProgress(events ?? []));
    }

    /// <summary>
    /// Another device's change, made through the API.
    /// </summary>
    private async Task PutRemoteAsync(string path, string content)
    {
        var file = Path.Combine(TestSupport.NewDirectory(), "upload");
        File.WriteAllText(file, content);
        // The hash is the lowercase hex SHA-256 of the bytes just written; the size passed is the
        // string's length, which equals the byte count for the ASCII texts used here.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file)));
        await _api.UploadFileAsync(await TokenAsync(), new LocalFileDescriptor(file, $"{_prefix}/{path}", hash, content.Length, DateTimeOffset.UtcNow), default);
    }

    private AppSettings Settings(string folder) => new() { SyncFolders = [new SyncFolderEntry(folder, _prefix)] };

    [Fact]
    public async Task FirstRunUploadsThenAServerChangeComesDown()
    {
        var folder = Folder("docs");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "un");
        var events = new List<SyncProgressEvent>();

        // With no saved state and one local file, the run uploads it and reports it as Pending,
        // then Started, then Completed.
        var first = await SyncAsync(Settings(folder), events);

        Assert.Equal(1, first.Uploaded);
        Assert.Equal("un", File.ReadAllText(RemoteFile("sub/a.txt")));
        Assert.Equal(
            [SyncProgressStage.Pending, SyncProgressStage.Started, SyncProgressStage.Completed],
            events.Select(e => e.Stage));

        await PutRemoteAsync("sub/a.txt", "deux");
        var second = await SyncAsync(Settings(folder));

        Assert.Equal((0, 1), (second.Uploaded, second.Downloaded));
        Assert.Equal("deux", File.ReadAllText(Path.Combine(folder, "sub", "a.txt")));
        // A third run with nothing changed on either side skips the single file.
        Assert.Equal(1, (await SyncAsync(Settings(folder))).Skipped);
        var state = System.Text.Json.JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_config.SyncStatePath))!;
        // Saved state is keyed by prefix plus the forward-slash relative path, and it records the
        // server copy's write time.
        Assert.Equal(File.GetLastWriteTimeUtc(RemoteFile("sub/a.txt")), state.LocalIndex[$"{_prefix}/sub/a.txt"].ModifiedUtc.UtcDateTime);
    }

    [Fact]
    public async Task ChangesOnBothSidesAreAConflictAndBothStay()
    {
        var folder = Folder("docs");
        var local = Path.Combine(folder, "c.txt");
        File.WriteAllText(local, "base");
        await SyncAsync(Settings(folder));

        File.WriteAllText(local, "local");
        await PutRemoteAsync("c.txt", "serveur");
        var summary = await SyncAsync(Settings(folder));

        // A conflict changes neither copy, so both contents stay as they were written.
        Assert.Equal(SyncAction.Conflict, Assert.Single(summary.Entries).Action);
        Assert.Equal("local", File.ReadAllText(local));
        Assert.Equal("serveur", File.ReadAllText(RemoteFile("c.txt")));

        // Without a previous sync, differing copies are a conflict too.
        File.Delete(_config.SyncStatePath);
        Assert.Equal(1, (await SyncAsync(Settings(folder))).Conflicts);
    }

    [Fact]
    public async Task ExcludedFilesNeitherGoUpNorComeDown()
    {
        var folder = Folder("docs");
        var excluded = Directory.CreateDirectory(Path.Combine(folder, "prive")).FullName;
        File.WriteAllText(Path.Combine(excluded, "secret.txt"), "x");
        File.WriteAllText(Path.Combine(folder, "ok.txt"), "y");
        await PutRemoteAsync("prive/distant.txt", "z");

        var settings = Settings(folder);
        // The exclusion is the full local path, and it filters the local file and the remote file
        // beneath it alike, which gives two Skip entries.
        settings.ExcludedPaths.Add(excluded);
        var summary = await SyncAsync(settings);

        Assert.False(File.Exists(RemoteFile("prive/secret.txt")));
        Assert.True(File.Exists(RemoteFile("ok.txt")));
        Assert.False(File.Exists(Path.Combine(excluded, "distant.txt")));
        Assert.Equal(2, summary.Entries.Count(entry => entry.Action == SyncAction.Skip && entry.Reason == "Exclu"));
    }

    [Fact]
    public async Task BackupFoldersOnlyUpload()
    {
        var backup = Folder("backup");
        File.WriteAllText(Path.Combine(backup, "b.txt"), "local");
        await PutRemoteAsync("b.txt", "serveur");
        await PutRemoteAsync("only-remote.txt", "r");

        // A backup folder is one-way: the local b.txt overwrites the server's copy, and a file
        // that exists only remotely is never pulled.
        var summary = await SyncAsync(new AppSettings { BackupFolders = [new SyncFolderEntry(backup, _prefix)] });

        Assert.Equal((1, 0), (summary.Uploaded, summary.Downloaded));
        Assert.Equal("local", File.ReadAllText(RemoteFile("b.txt")));
        Assert.False(File.Exists(Path.Combine(backup, "only-remote.txt")));
    }

    [Fact]
    public async Task OneFailingFileDoesNotStopTheOthers()
    {
        var folder = Folder("docs");
        await PutRemoteAsync("bloque.txt", "1");
        await PutRemoteAsync("libre.txt", "2");
        // A folder where the download must land makes that one file fail.
        Directory.CreateDirectory(Path.Combine(folder, "bloque.txt"));
        var events = new List<SyncProgressEvent>();

        var summary = await SyncAsync(Settings(folder), events);

        // The blocked path still counts as an error while the other download succeeds.
        Assert.Equal((1, 1), (summary.Downloaded, summary.Errors));
        Assert.Equal("2", File.ReadAllText(Path.Combine(folder, "libre.txt")));
        Assert.Contains(events, e => e.Stage == SyncProgressStage.Failed && e.Path.EndsWith("bloque.txt") && e.Message != null);

        // The failed download leaves no partial file for the next run to upload.
        await SyncAsync(Settings(folder));
        Assert.Empty(Directory.EnumerateFiles(RemoteFile(""), "*.part", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Reports are added synchronously, so the list is complete as soon as SyncAsync returns.
    /// </summary>
    private sealed class InlineProgress(List<SyncProgressEvent> events) : IProgress<SyncProgressEvent>
    {
        public void Report(SyncProgressEvent value) => events.Add(value);
    }
}
