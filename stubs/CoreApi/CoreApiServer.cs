// Stands in for the Core API server for local runs and tests; not the real service.
// Sign-in and refresh with in-memory tokens, and the file routes over a tree on disk.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CoreApi;

/// <summary>
/// Every route is mapped twice, once at the root and once under /tenant/{slug}, and the slug (empty
/// at the root) must match the user's tenant both at sign-in and on each token check. Issue stores
/// a new access token with its expiry, and a refresh token, in two concurrent dictionaries. The
/// file routes accept only a bearer token found there that is unexpired and belongs to the route's
/// tenant. Resolve then maps the scope ("core" when absent) to
/// data/tenants/&lt;slug&gt;/&lt;scope&gt;, or to data/users/&lt;email with other characters
/// replaced&gt;/&lt;scope&gt; for users without a tenant, and ResolvePath adds the request path
/// beneath that. Listing hashes each file under the scope root with SHA-256, and an upload replaces
/// its target only after its body matches the given hash.
/// </summary>
public static class CoreApiServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var config = builder.Configuration;
        var data = Path.GetFullPath(config["data"] ?? Path.Combine(Path.GetTempPath(), "coreapi-data"));
        var lifetime = TimeSpan.FromSeconds(config.GetValue("token-lifetime", 3600));
        var usersFile = config["users"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
        var users = JsonSerializer.Deserialize<User[]>(File.ReadAllText(usersFile), JsonSerializerOptions.Web) ?? [];
        var access = new ConcurrentDictionary<string, (User User, DateTimeOffset Expires)>();
        var refresh = new ConcurrentDictionary<string, User>();

        var app = builder.Build();
        Map(app.MapGroup(""));
        Map(app.MapGroup("/tenant/{slug}"));
        return app;

        void Map(IEndpointRouteBuilder g)
        {
            g.MapPost("/auth/login", (HttpContext c, LoginRequest req) =>
            {
                var slug = Slug(c);
                if (slug != "" && !users.Any(u => u.Tenant == slug))
                {
                    return Deny("Tenant inconnu");
                }

                var user = users.FirstOrDefault(u => u.Tenant == slug && u.Password == req.Password
                    && string.Equals(u.Email, req.Email, StringComparison.OrdinalIgnoreCase));
                if (user is null)
                {
                    return Deny("Email ou mot de passe incorrect");
                }

                if (!string.IsNullOrEmpty(user.TwoFactorCode) && req.TwoFactorCode?.Trim() != user.TwoFactorCode)
                {
                    return Deny(string.IsNullOrWhiteSpace(req.TwoFactorCode) ? "Code 2FA requis" : "Code 2FA invalide");
                }

                return Issue(user);
            });

            // A refresh token is used once; a mismatched tenant leaves it untouched.
            g.MapPost("/auth/refresh", (HttpContext c, RefreshRequest req) =>
                req.RefreshToken is { } r && refresh.TryGetValue(r, out var u) && u.Tenant == Slug(c) && refresh.TryRemove(r, out _)
                    ? Issue(u)
                    : Deny("Jeton de renouvellement invalide"));

            g.MapGet("/files", async (HttpContext c, string? scope) =>
            {
                if (Resolve(c, scope, out var root) is { } error)
                {
                    return error;
                }

                var list = new List<FileEntry>();
                if (Directory.Exists(root))
                {
                    foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                    {
                        var info = new FileInfo(f);
                        var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                        list.Add(new FileEntry(rel, await Hash(f), info.Length, new DateTimeOffset(info.LastWriteTimeUtc)));
                    }
                }

                return Results.Ok(list);
            });

            g.MapGet("/files/content", (HttpContext c, string? scope, string? path) =>
                ResolvePath(c, scope, path, out var full)
                    ?? (File.Exists(full) ? Results.File(full, "application/octet-stream") : Results.NotFound()));

            // The body goes to a temp file outside the scope trees, then is moved into place once its hash matches.
            g.MapPut("/files/content", async (HttpContext c, string? scope, string? path, string? hash, string? modifiedUtc) =>
            {
                if (ResolvePath(c, scope, path, out var full) is { } error)
                {
                    return error;
                }

                if (!DateTimeOffset.TryParse(modifiedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified))
                {
                    return Bad("Date de modification invalide");
                }

                var tmp = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "tmp")).FullName, Guid.NewGuid().ToString("N"));
                try
                {
                    await using (var fs = File.Create(tmp))
                    {
                        await c.Request.Body.CopyToAsync(fs, c.RequestAborted);
                    }

                    if (!string.Equals(await Hash(tmp), hash, StringComparison.OrdinalIgnoreCase))
                    {
                        return Bad("Empreinte SHA-256 incorrecte");
                    }

                    File.SetLastWriteTimeUtc(tmp, modified.UtcDateTime);
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    File.Move(tmp, full, true);
                    return Results.NoContent();
                }
                finally
                {
                    File.Delete(tmp);
                }
            });

            g.MapDelete("/files/content", (HttpContext c, string? scope, string? path) =>
                ResolvePath(c, scope, path, out var full) ?? (File.Exists(full) ? Delete(full) : Results.NotFound()));
        }

        IResult Issue(User user)
        {
            var token = RandomNumberGenerator.GetHexString(64, true);
            var renew = RandomNumberGenerator.GetHexString(64, true);
            var expires = DateTimeOffset.UtcNow.Add(lifetime);
            access[token] = (user, expires);
            refresh[renew] = user;
            return Results.Ok(new { accessToken = token, refreshToken = renew, expiresAt = expires, user.UserName, tenantSlug = user.Tenant });
        }

        // Checks the bearer token against the route's tenant and maps the scope under the data folder.
        IResult? Resolve(HttpContext c, string? scope, out string root)
        {
            root = "";
            var header = c.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            if (!access.TryGetValue(key, out var session) || session.Expires <= DateTimeOffset.UtcNow || session.User.Tenant != Slug(c))
            {
                return Results.Text("Jeton absent, invalide ou expiré", statusCode: 401);
            }

            scope = string.IsNullOrEmpty(scope) ? "core" : scope;
            if (!scope.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            {
                return Bad("Scope invalide");
            }

            var user = session.User;
            var owner = user.Tenant != "" ? Path.Combine("tenants", user.Tenant) : Path.Combine("users", SafeName(user.Email));
            root = Path.Combine(data, owner, scope);
            return null;
        }

        // Same, then maps a relative path under the scope root, refusing anything that would leave it.
        IResult? ResolvePath(HttpContext c, string? scope, string? path, out string full)
        {
            full = "";
            if (Resolve(c, scope, out var root) is { } error)
            {
                return error;
            }

            var parts = (path ?? "").Split('/', '\\');
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || parts.Any(p => p is "" or "." or ".."))
            {
                return Bad("Chemin invalide");
            }

            full = Path.GetFullPath(Path.Combine([root, .. parts]));
            return full.StartsWith(root + Path.DirectorySeparatorChar) ? null : Bad("Chemin invalide");
        }
    }

    private static string Slug(HttpContext c) => c.Request.RouteValues["slug"] as string ?? "";

    private static IResult Deny(string message) => Results.Text(message, statusCode: 401);

    private static IResult Bad(string message) => Results.Text(message, statusCode: 400);

    private static string SafeName(string email) =>
        string.Concat(email.ToLowerInvariant().Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' ? ch : '_'));

    private static IResult Delete(string file)
    {
        File.Delete(file);
        return Results.NoContent();
    }

    private static async Task<string> Hash(string file)
    {
        await using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
    }

    private sealed record User(string Email, string Password, string UserName, string? TenantSlug, string? TwoFactorCode)
    {
        public string Tenant => TenantSlug ?? "";
    }

    private sealed record LoginRequest(string? Email, string? Password, string? DeviceId, string? DeviceName, string? TwoFactorCode);

    private sealed record RefreshRequest(string? RefreshToken);

    private sealed record FileEntry(string Path, string Hash, long Size, DateTimeOffset ModifiedUtc);
}
