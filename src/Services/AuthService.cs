/*
 * Signs a user in against a tenant's auth API, keeps the issued tokens in TokenStore and hands
 * back either a signed-in state or a usable access token. LoginAsync posts credentials and saves
 * the returned tokens. LoadStateAsync and GetAccessTokenAsync later read that saved token and,
 * when it is near expiry, renew it through RefreshAsync, which saves the new token too. Network
 * and server failures come back as a signed-out state, a null token or an error message rather
 * than as exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Core.Desktop.Models;

namespace Core.Desktop.Services;

public sealed class AuthService
{
    private readonly AppConfig _config;
    private readonly TokenStore _tokenStore;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields bind to the PascalCase record
    /// properties below.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public AuthService(AppConfig config, TokenStore tokenStore)
    {
        _config = config;
        _tokenStore = tokenStore;
        // Requests post to relative paths resolved against ApiBaseUrl; when the 10-second timeout
        // runs out, the call throws, and the catch blocks below turn that into a failure result.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(10)
        };
    }

    public async Task<AuthState> LoadStateAsync()
    {
        var token = await _tokenStore.LoadAsync();
        if (token is null)
        {
            return AuthState.SignedOut();
        }

        // Renews two minutes early, so a token expiring 90 seconds from now counts as expired and
        // gets refreshed.
        if (token.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(2))
        {
            // The refresh endpoint is tenant-scoped, so without a slug the token cannot be renewed
            // and is discarded.
            if (string.IsNullOrWhiteSpace(token.TenantSlug))
            {
                await _tokenStore.ClearAsync();
                return AuthState.SignedOut();
            }

            var refreshed = await RefreshAsync(token.RefreshToken, token.TenantSlug);
            if (refreshed is null)
            {
                return AuthState.SignedOut();
            }

            token = refreshed;
        }

        return new AuthState(true, token.UserName, token.TenantSlug);
    }

    public async Task<(AuthState State, string? Error)> LoginAsync(
        string tenantSlug,
        string email,
        string password,
        string deviceId,
        string deviceName,
        string? twoFactorCode)
    {
        try
        {
            var request = new LoginRequest(email, password, deviceId, deviceName, twoFactorCode);
            // An empty or whitespace slug selects the tenant-less login route.
            var path = string.IsNullOrWhiteSpace(tenantSlug) ? "/auth/login" : $"/tenant/{tenantSlug}/auth/login";
            using var response = await _httpClient.PostAsJsonAsync(path, request);
            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync();
                // Any non-empty server response body is shown to the user as is.
                var message = string.IsNullOrWhiteSpace(detail) ? "Authentification impossible" : detail;
                return (AuthState.SignedOut(), message);
            }

            var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions);
            if (auth is null || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                return (AuthState.SignedOut(), "Reponse d'authentification invalide");
            }

            var data = new TokenData(
                auth.AccessToken,
                auth.RefreshToken,
                auth.ExpiresAt,
                auth.UserName,
                auth.TenantSlug);

            // Saving before returning lets later LoadStateAsync and GetAccessTokenAsync calls find
            // this token.
            await _tokenStore.SaveAsync(data);
            return (new AuthState(true, auth.UserName, auth.TenantSlug), null);
        }
        catch (Exception ex)
        {
            return (AuthState.SignedOut(), $"Connexion impossible: {ex.Message}");
        }
    }

    public async Task LogoutAsync()
    {
        await _tokenStore.ClearAsync();
    }

    public Task<TokenData?> TryLoadTokenAsync() => _tokenStore.LoadAsync();

    public async Task<string?> GetAccessTokenAsync()
    {
        var token = await _tokenStore.LoadAsync();
        if (token is null)
        {
            return null;
        }

        // Uses the same two-minute renewal rule as LoadStateAsync, so both give the same answer
        // for a given stored token.
        if (token.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(2))
        {
            if (string.IsNullOrWhiteSpace(token.TenantSlug))
            {
                await _tokenStore.ClearAsync();
                return null;
            }

            var refreshed = await RefreshAsync(token.RefreshToken, token.TenantSlug);
            if (refreshed is null)
            {
                return null;
            }

            token = refreshed;
        }

        return token.AccessToken;
    }

    private async Task<TokenData?> RefreshAsync(string refreshToken, string tenantSlug)
    {
        // An empty refresh token skips the network call and is treated as a failed refresh.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return null;
        }

        try
        {
            var request = new RefreshRequest(refreshToken);
            using var response = await _httpClient.PostAsJsonAsync($"/tenant/{tenantSlug}/auth/refresh", request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var auth = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions);
            if (auth is null || string.IsNullOrWhiteSpace(auth.AccessToken))
            {
                return null;
            }

            var refreshed = new TokenData(
                auth.AccessToken,
                auth.RefreshToken,
                auth.ExpiresAt,
                auth.UserName,
                auth.TenantSlug);
            // The renewed token replaces the stored one, so the next call does not refresh again.
            await _tokenStore.SaveAsync(refreshed);
            return refreshed;
        }
        catch
        {
            // Any exception yields null, which callers treat as signed out.
            return null;
        }
    }

    private sealed record LoginRequest(
        string Email,
        string Password,
        string DeviceId,
        string DeviceName,
        string? TwoFactorCode);

    private sealed record RefreshRequest(string RefreshToken);

    /// <summary>
    /// Login and refresh both return this shape, and each is stored as TokenData.
    /// </summary>
    private sealed record AuthResponse(
        string AccessToken,
        string RefreshToken,
        DateTimeOffset ExpiresAt,
        string UserName,
        string TenantSlug);
}
