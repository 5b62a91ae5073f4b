/*
 * Collects sign-in details for a dialog and returns them through the close callback: null on
 * cancel, or a LoginInput once validation passes. A non-blank tenant slug marks the account as a
 * pro account, both while the user types and when confirming.
 */
using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Core.Desktop.Models;

namespace Core.Desktop.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly Action<LoginInput?> _close;

    [ObservableProperty]
    private string tenantSlug = string.Empty;

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string twoFactorCode = string.Empty;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private bool isProAccount;

    /// <summary>
    /// Ignores the tenant, which is only validated in Confirm.
    /// </summary>
    public bool CanSubmit => !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);

    public LoginViewModel(string? defaultTenant, string? defaultEmail, Action<LoginInput?> close)
    {
        _close = close;
        TenantSlug = defaultTenant ?? string.Empty;
        Email = defaultEmail ?? string.Empty;
        IsProAccount = !string.IsNullOrWhiteSpace(TenantSlug);
    }

    [RelayCommand]
    private void Cancel()
    {
        _close(null);
    }

    [RelayCommand]
    private void Confirm()
    {
        // The tenant is optional. When it is blank, the slug becomes an empty string and the
        // account is not pro.
        var isProInput = !string.IsNullOrWhiteSpace(TenantSlug);
        var normalizedSlug = isProInput ? NormalizeSlug(TenantSlug) : string.Empty;
        if (isProInput && normalizedSlug == null)
        {
            StatusText = "Tenant invalide (lettres, chiffres, tirets)";
            return;
        }
        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusText = "Email requis";
            return;
        }
        if (string.IsNullOrWhiteSpace(Password))
        {
            StatusText = "Mot de passe requis";
            return;
        }

        StatusText = string.Empty;
        var isPro = !string.IsNullOrWhiteSpace(normalizedSlug);
        // The email is trimmed but the password is passed exactly as typed.
        _close(new LoginInput(normalizedSlug ?? string.Empty, Email.Trim(), Password, isPro, TwoFactorCode?.Trim()));
    }

    [RelayCommand]
    private void OpenSignup()
    {
        try
        {
            // Shell execute opens the signup page in the default browser. Any failure is reported
            // as a status message.
            Process.Start(new ProcessStartInfo("https://portal.example/signup")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            StatusText = "Impossible d'ouvrir le navigateur";
        }
    }

    partial void OnTenantSlugChanged(string value)
    {
        var isPro = !string.IsNullOrWhiteSpace(value);
        // Keeps IsProAccount following the slug: typing acme sets it to true, and clearing the
        // field sets it to false.
        if (IsProAccount != isPro)
        {
            IsProAccount = isPro;
        }
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnEmailChanged(string value)
    {
        OnPropertyChanged(nameof(CanSubmit));
    }

    partial void OnPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanSubmit));
    }

    /// <summary>
    /// Trims and lowercases the slug, then returns null if it is empty or holds anything other than
    /// letters, digits or hyphens. For example, " Acme-1 " becomes acme-1, while acme_1 gives null.
    /// </summary>
    private static string? NormalizeSlug(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        foreach (var ch in normalized)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '-')
            {
                return null;
            }
        }

        return normalized;
    }
}
