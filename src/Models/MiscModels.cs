/*
 * Immutable records holding token data with its expiry, a user profile with an optional Avalonia
 * bitmap, and sync counts with their entries.
 */
using Avalonia.Media.Imaging;

namespace Core.Desktop.Models;

public sealed record TokenData(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string UserName,
    string TenantSlug);

/// <summary>
/// AvatarBitmap is nullable, so a profile can exist without an image.
/// </summary>
public sealed record UserProfile(
    string Email,
    string DisplayName,
    Bitmap? AvatarBitmap);

public sealed record SyncSummary(
    int Uploaded,
    int Downloaded,
    int Conflicts,
    int Skipped,
    int Errors,
    int Total,
    IReadOnlyList<SyncEntry> Entries);
