using System;
using System.Text;

namespace Flex.Models;

/// <summary>
/// Pure helpers for the authenticator-app setup flow: formatting the key for manual entry, building
/// the otpauth:// URI for the QR code, and normalizing what the user types back. Kept free of ASP.NET
/// and QR-library dependencies so the invariants are unit-testable.
/// </summary>
public static class AuthenticatorSetup
{
    /// <summary>Issuer shown in authenticator apps alongside the user's email.</summary>
    public const string Issuer = "Flex";

    /// <summary>How many single-use recovery codes to generate when 2FA is turned on.</summary>
    public const int RecoveryCodeCount = 10;

    /// <summary>Remaining recovery codes at or below which the user is warned to regenerate.</summary>
    public const int LowRecoveryCodeThreshold = 3;

    /// <summary>
    /// Groups the unformatted key into lowercase blocks of four for manual entry instead of one long
    /// base32 string (the form most authenticator apps display). Returns empty for an empty key.
    /// </summary>
    public static string FormatKey(string? unformattedKey)
    {
        // Null and empty keys both give an empty string, never a lone separator.
        if (string.IsNullOrEmpty(unformattedKey))
        {
            return string.Empty;
        }

        // Spaces are stripped before grouping, so an already formatted key regroups identically.
        // For example "ABCDEFGHIJ" gives "abcd efgh ij".
        string normalized = unformattedKey.Replace(" ", string.Empty).ToLowerInvariant();
        // The capacity is the key length plus one separator per four characters, which is at least
        // what the loop appends.
        StringBuilder builder = new(normalized.Length + (normalized.Length / 4));
        for (int i = 0; i < normalized.Length; i += 4)
        {
            if (i > 0)
            {
                builder.Append(' ');
            }

            // The last block may be shorter than four characters.
            builder.Append(normalized, i, Math.Min(4, normalized.Length - i));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The otpauth:// URI an authenticator app scans from the QR code (see
    /// https://github.com/google/google-authenticator/wiki/Key-Uri-Format). Issuer and account are
    /// escaped for use in the label path and query string.
    /// </summary>
    public static string BuildOtpAuthUri(string? email, string unformattedKey, string issuer = Issuer)
    {
        // Issuer is escaped once and used in both the label prefix and the issuer query parameter,
        // so the two always match. A null email gives an empty account name.
        string escapedIssuer = Uri.EscapeDataString(issuer);
        return $"otpauth://totp/{escapedIssuer}:{Uri.EscapeDataString(email ?? string.Empty)}?secret={unformattedKey}&issuer={escapedIssuer}&digits=6";
    }

    /// <summary>
    /// Makes a typed authenticator code canonical: authenticator apps show codes with a separator
    /// (for example "123 456"), so the spaces/dashes are stripped before verification.
    /// </summary>
    public static string NormalizeAuthenticatorCode(string? code)
        => (code ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("-", string.Empty);

    /// <summary>
    /// Makes a typed recovery code canonical: strips whitespace and normalizes the group dash, so
    /// matching is tolerant of "abcde fghij" and "abcde-fghij".
    /// </summary>
    public static string NormalizeRecoveryCode(string? code)
    {
        // Only spaces are removed inside the code, and letters are uppercased, so matching ignores
        // case.
        string normalized = (code ?? string.Empty).Trim().Replace(" ", string.Empty).ToUpperInvariant();
        // A 10-character code typed without its dash gets one after the fifth character, for
        // example "abcde fghij" becomes "ABCDE-FGHIJ". Any other length is returned unchanged.
        if (normalized.Length == RecoveryCodeCount && !normalized.Contains('-'))
        {
            normalized = normalized.Substring(0, 5) + "-" + normalized.Substring(5);
        }

        return normalized;
    }
}
