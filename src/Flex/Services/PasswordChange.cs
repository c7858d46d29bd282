using System.Linq;
using Flex.Models;

namespace Flex.Services;

/// <summary>Outcome of a password change attempt.</summary>
public sealed class PasswordChangeResult
{
    /// <summary>
    /// When IsConnectionError is set, For ignores Code and Error entirely.
    /// </summary>
    public bool Success { get; set; }
    public string? Code { get; set; }
    public string? Error { get; set; }
    public bool IsConnectionError { get; set; }
}

// WHAT: the shared server-code → guidance map for a password change.
// HOW TO EXTEND: a new server-enforced password-change code gets its map arm here.
/// <summary>Server-code → change-password guidance, and the second-factor input split.</summary>
public static class PasswordChangeMessages
{
    public const string CodeRequired = "two_factor_required";
    public const string CodeInvalid = "two_factor_invalid";
    public const string CodeUsed = "two_factor_code_used";
    public const string CodeLocked = "two_factor_locked";
    public const string CodeSetupRequired = "two_factor_setup_required";
    public const string CodeWeakPassword = "weak_password";
    public const string CodeThrottled = "throttled";
    public const string CodeNotADevice = "device_token_required";

    public static string For(PasswordChangeResult result)
    {
        // The connection check comes first, so an offline failure never shows a server code's
        // message.
        if (result.IsConnectionError)
        {
            return "Unable to reach the server. An internet connection is required to change your password.";
        }

        // Matching is exact and case-sensitive. Only a null Code falls through to the server's
        // Error text. Any unrecognised non-null code gets the generic failure message, even when
        // Error is set. The locked text here equals SignInRefusal.LockedMessage, and the two must
        // be kept in step.
        return result.Code switch
        {
            "invalid_credentials" => "Current password is incorrect.",
            "account_locked" or CodeLocked => "This account is temporarily locked after too many failed sign-in attempts. Wait a few minutes and try again.",
            "account_deactivated" => "This account has been deactivated.",
            CodeRequired => "Your account uses two-factor sign-in: enter the current code from your authenticator app (or a recovery code) to change your password.",
            CodeInvalid => "That authentication code didn't match. Check the clock on your phone and try the next code.",
            CodeUsed => "That authentication code was already used. Wait for the next code from your authenticator app and enter it.",
            CodeSetupRequired => "Your organization requires two-factor sign-in. Set up an authenticator app before changing your password.",
            CodeWeakPassword => string.IsNullOrWhiteSpace(result.Error) ? "The new password does not meet the password rules." : result.Error!,
            CodeThrottled => "Too many attempts. Wait a few minutes and try again.",
            CodeNotADevice => "This installation is not registered with the sync server. Sign out and sign in online, then try again.",
            null when !string.IsNullOrWhiteSpace(result.Error) => result.Error!,
            _ => "Failed to update password on the server. Password has not been changed."
        };
    }

    // WHAT: one entry field, two forms — exactly six digits is an authenticator code
    // ("12 34 56" included, hence the separator-strip), anything else is a recovery code.
    // HOW TO EXTEND: a code format that is neither six bare digits nor a recovery code needs an
    // explicit branch here, not a widening of this heuristic.
    public static (string? code, string? recoveryCode) SplitSecondFactor(string? input)
    {
        // Null, empty or whitespace-only input yields neither a code nor a recovery code.
        if (string.IsNullOrWhiteSpace(input))
        {
            return (null, null);
        }

        var normalized = AuthenticatorSetup.NormalizeAuthenticatorCode(input);

        // WHAT: the length guard is load-bearing — All() is vacuously true over an empty
        // sequence, so a separator-only entry must not read as an authenticator code.
        if (normalized.Length == 6 && normalized.All(char.IsAsciiDigit))
        {
            // The normalized form is returned, not the raw input.
            return (normalized, null);
        }

        // The recovery code is normalized from the original input, not from the stripped form.
        // Anything short of six digits lands here, so "12345" is sent as a recovery code.
        return (null, AuthenticatorSetup.NormalizeRecoveryCode(input));
    }
}
