/*
 * Tests sign-in, token handling and file transfer against the test backend that TestSupport
 * configures. The login form's validation is driven directly through its view model's callback.
 * AuthService is exercised for refusals, a two-factor sign-in, logout and the silent renewal of a
 * token that is about to expire. ApiClient is then taken through a full upload, index, download
 * and delete round trip. Each test starts from FreshConfig, so tokens and settings never leak
 * between tests.
 */
using Core.Desktop.Models;
using Core.Desktop.Services;
using Core.Desktop.ViewModels;

namespace Core.Desktop.Tests;

public class ApiTests
{
    [Fact]
    public void LoginConfirmNormalisesTheTenantAndRequiresEmailAndPassword()
    {
        // The callback only fires once every field passes validation, so result stays null until
        // the last Execute.
        LoginInput? result = null;
        var login = new LoginViewModel(null, null, input => result = input);

        // An underscore fails the tenant rule, and validation stops at the first failing field:
        // tenant, then email, then password.
        login.TenantSlug = "my_team";
        login.ConfirmCommand.Execute(null);
        Assert.Equal("Tenant invalide (lettres, chiffres, tirets)", login.StatusText);

        // The padded, mixed-case slug is accepted, and the final LoginInput shows it trimmed and
        // lowercased to "my-team".
        login.TenantSlug = "  My-Team ";
        login.ConfirmCommand.Execute(null);
        Assert.Equal("Email requis", login.StatusText);

        login.Email = " alice@acme.test ";
        login.ConfirmCommand.Execute(null);
        Assert.Equal("Mot de passe requis", login.StatusText);
        Assert.Null(result);

        login.Password = "motdepasse";
        login.ConfirmCommand.Execute(null);
        // The email arrives trimmed; the fourth and fifth values come from fields this test never
        // sets.
        Assert.Equal(new LoginInput("my-team", "alice@acme.test", "motdepasse", true, ""), result);
    }

    [Fact]
    public async Task SignInSavesTheTokenAndShowsTheServerRefusal()
    {
        var config = TestSupport.FreshConfig();
        var auth = new AuthService(config, new TokenStore(config));

        // Each refusal comes back as the second tuple item with a message from the server: a wrong
        // password, carol's account without its 2FA code, and an unknown tenant.
        var (_, wrongPassword) = await auth.LoginAsync("acme", "alice@acme.test", "faux", "d", "pc", null);
        var (_, missingCode) = await auth.LoginAsync("acme", "carol@acme.test", "motdepasse", "d", "pc", null);
        var (_, unknownTenant) = await auth.LoginAsync("nope", "alice@acme.test", "motdepasse", "d", "pc", null);
        Assert.Equal("Email ou mot de passe incorrect", wrongPassword);
        Assert.Equal("Code 2FA requis", missingCode);
        Assert.Equal("Tenant inconnu", unknownTenant);
        // None of the refused attempts may leave a token behind.
        Assert.False((await auth.LoadStateAsync()).IsAuthenticated);

        // The same account succeeds once a code is supplied, and the returned state must match
        // what LoadStateAsync later rebuilds from the stored token.
        var (state, error) = await auth.LoginAsync("acme", "carol@acme.test", "motdepasse", "d", "pc", "123456");
        Assert.Null(error);
        Assert.Equal(new AuthState(true, "Carol Petit", "acme"), state);
        Assert.Equal(state, await auth.LoadStateAsync());

        await auth.LogoutAsync();
        // After logout no token is left to hand out.
        Assert.Null(await auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task ExpiringTokenIsRenewedThroughTheRefreshRoute()
    {
        var config = TestSupport.FreshConfig();
        var tokens = new TokenStore(config);
        var oldToken = await TestSupport.SignInAsync(config);
        // The saved token is rewritten to expire in one minute, so the next LoadStateAsync has to
        // renew it rather than simply reuse it.
        var expiring = (await tokens.LoadAsync())! with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(1) };
        await tokens.SaveAsync(expiring);

        var state = await new AuthService(config, tokens).LoadStateAsync();

        Assert.True(state.IsAuthenticated);
        var renewed = (await tokens.LoadAsync())!;
        Assert.NotEqual(oldToken, renewed.AccessToken);
        // The renewed token must differ from the old one and outlive the old one-minute window by
        // more than a minute.
        Assert.True(renewed.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(2));
    }

    [Fact]
    public async Task ApiClientUploadsListsDownloadsAndDeletes()
    {
        var config = TestSupport.FreshConfig();
        var token = await TestSupport.SignInAsync(config);
        var api = new ApiClient(config);
        api.SetTenantSlug("acme");
        var dir = TestSupport.NewDirectory();
        var source = Path.Combine(dir, "source.txt");
        File.WriteAllText(source, "bonjour");
        var modified = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Sixty-four zeros cannot match the real SHA-256 of "bonjour", so the server refuses that
        // upload; 7 is the byte length of "bonjour".
        var wrongHash = new string('0', 64);
        var actualHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("bonjour"u8));

        // The remote path holds a space and a slash, so it has to survive encoding on upload, in
        // the index key and on download.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.UploadFileAsync(token, new LocalFileDescriptor(source, "api/a b.txt", wrongHash, 7, modified), default));
        await api.UploadFileAsync(token, new LocalFileDescriptor(source, "api/a b.txt", actualHash, 7, modified), default);

        var index = await api.GetRemoteIndexAsync(token, default);
        // The index must echo the hash, size and fixed modification time that were sent.
        Assert.Equal(new FileDescriptor("api/a b.txt", actualHash, 7, modified), index["api/a b.txt"]);

        // The "sub" folder does not exist yet, so DownloadFileAsync has to create it.
        var copy = Path.Combine(dir, "sub", "copy.txt");
        await api.DownloadFileAsync(token, "api/a b.txt", copy);
        Assert.Equal("bonjour", File.ReadAllText(copy));

        await api.DeleteFileAsync(token, "api/a b.txt");
        Assert.DoesNotContain("api/a b.txt", (await api.GetRemoteIndexAsync(token, default)).Keys);
        // After the delete the file is gone from the index, and downloading it again fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DownloadFileAsync(token, "api/a b.txt", copy));
    }
}
