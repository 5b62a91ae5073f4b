/*
 * Sign-in input with tenant, credentials, account type and two-factor code.
 */
namespace Core.Desktop.Models;

public sealed record LoginInput(
    string TenantSlug,
    string Email,
    string Password,
    bool IsProAccount,
    string TwoFactorCode);
