using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// The account-email rules, machine-readable so a desktop or office client can gate a change on
/// the server's decision without restating the rules. The email is the seat's login name.
/// </summary>
public static class UserEmailRules
{
    /// <summary>The longest address accepted.</summary>
    public const int MaxLength = 256;

    /// <summary>The one invalid-email outcome.</summary>
    public const string InvalidMessage = "Enter a valid email address.";

    /// <summary>
    /// The answer when the new address is already the account's own.
    /// </summary>
    public const string UnchangedMessage = "That is already this account's email.";

    /// <summary>The machine-readable refusal code when the new address already belongs to another
    /// account.</summary>
    public const string TakenCode = "email_taken";

    /// <summary>The client-facing wording for that refusal: specific enough to act on, and it never
    /// echoes the address back.</summary>
    public const string TakenMessage = "Another Flex account already uses that email.";

    /// <summary>
    /// The honest limit of the change: an existing authenticator app entry may still be named for
    /// the old address, while its codes keep working untouched.
    /// </summary>
    public const string AuthenticatorLabelNote =
        "If you use an authenticator app for Flex, its entry may still show your old address. "
        + "Its codes keep working; you can rename the entry in the app.";

    /// <summary>
    /// The pointer to the web app for changing the email there.
    /// </summary>
    public const string WebOnlyMessage =
        "Change your email in the Flex web app (portal.crewdesk.example) so it applies on every device.";

    /// <summary>
    /// The trimmed address when it is well-formed: non-blank, no internal whitespace, at most
    /// <see cref="MaxLength"/> characters, and passing the platform's own address validator;
    /// <c>null</c> otherwise.
    /// </summary>
    public static string? Normalize(string? email)
    {
        // A null address stays null and is rejected by the empty check.
        var trimmed = email?.Trim();
        // Length is measured after trimming, so surrounding spaces don't count toward MaxLength.
        // Any remaining whitespace, including inside the address, rejects it.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxLength || trimmed.Any(char.IsWhiteSpace))
            return null;
        // A local part is required — the platform's own validator accepts a bare "@domain" — and so
        // is at least one dot in the domain.
        return new EmailAddressAttribute().IsValid(trimmed)
               && trimmed.IndexOf('@') > 0
               && trimmed.IndexOf('.', trimmed.IndexOf('@')) > 0
            ? trimmed
            : null;
    }

    /// <summary>
    /// Why a change to this address must be refused before any write is attempted (malformed, or
    /// the caller's own address unchanged), or <c>null</c> when the change may proceed — including
    /// when the address is already taken, which only the store knows.
    /// </summary>
    public static string? Refusal(string? currentEmail, string? newEmail)
    {
        var normalized = Normalize(newEmail);
        // This is checked before the comparison, so a malformed address never reports Unchanged.
        if (normalized == null)
            return InvalidMessage;
        // The comparison ignores case: a change only in letter case is refused as unchanged. A
        // null current email never matches. The accepted address keeps the case it was typed in.
        return string.Equals(normalized, currentEmail?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? UnchangedMessage
            : null;
    }
}
