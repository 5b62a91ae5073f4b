using System.Net.Http.Headers;
using System.Net.Http.Json;
using Core.Desktop.Models;

namespace Core.Desktop.Services;

/// <summary>
/// File routes of the Core API for one tenant (none for a personal account) and one scope.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _httpClient;
    private string _tenantSlug = string.Empty;
    private string _syncScope = "core";

    public ApiClient(AppConfig config)
    {
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl),
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public void SetTenantSlug(string tenantSlug) => _tenantSlug = tenantSlug?.Trim() ?? string.Empty;

    public void SetSyncScope(string scope) => _syncScope = string.IsNullOrWhiteSpace(scope) ? "core" : scope.Trim();

    public async Task<IReadOnlyDictionary<string, FileDescriptor>> GetRemoteIndexAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "files", accessToken, null);
        using var response = await SendAsync(request, cancellationToken);
        var files = await response.Content.ReadFromJsonAsync<List<FileDescriptor>>(cancellationToken) ?? [];
        return files.ToDictionary(file => file.Path, StringComparer.Ordinal);
    }

    public async Task UploadFileAsync(string accessToken, LocalFileDescriptor file, CancellationToken cancellationToken)
    {
        var query = $"&hash={file.Hash}&modifiedUtc={Uri.EscapeDataString(file.ModifiedUtc.ToString("O"))}";
        await using var stream = File.Open(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var request = CreateRequest(HttpMethod.Put, "files/content", accessToken, file.RemotePath, query);
        request.Content = new StreamContent(stream);
        using var response = await SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The file is written beside its target and moved over it once complete, or removed on failure.
    /// </summary>
    public async Task DownloadFileAsync(string accessToken, string remotePath, string destinationPath, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, "files/content", accessToken, remotePath);
        using var response = await SendAsync(request, cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        var partialPath = destinationPath + ".part";
        try
        {
            await using (var target = File.Create(partialPath))
            {
                await response.Content.CopyToAsync(target, cancellationToken);
            }

            File.Move(partialPath, destinationPath, true);
        }
        catch
        {
            // Left behind, the partial file would be taken for a new local file and uploaded.
            File.Delete(partialPath);
            throw;
        }
    }

    public async Task DeleteFileAsync(string accessToken, string remotePath)
    {
        using var request = CreateRequest(HttpMethod.Delete, "files/content", accessToken, remotePath);
        using var response = await SendAsync(request, CancellationToken.None);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string route, string accessToken, string? remotePath, string extraQuery = "")
    {
        // Tenant routes sit under /tenant/{slug}; a personal account uses the root, as at sign-in.
        var prefix = string.IsNullOrWhiteSpace(_tenantSlug) ? string.Empty : $"/tenant/{_tenantSlug}";
        var query = $"?scope={Uri.EscapeDataString(_syncScope)}";
        if (remotePath != null)
        {
            query += $"&path={Uri.EscapeDataString(remotePath)}";
        }

        var request = new HttpRequestMessage(method, $"{prefix}/{route}{query}{extraQuery}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
            return response.EnsureSuccessStatusCode();
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
