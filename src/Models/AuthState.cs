/*
 * Login state record; SignedOut yields an unauthenticated guest with no tenant.
 */
namespace Core.Desktop.Models;

public sealed record AuthState(bool IsAuthenticated, string UserName, string TenantSlug)
{
    public static AuthState SignedOut() => new(false, "Invité", string.Empty);
}
