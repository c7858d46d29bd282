namespace Flex.Services;

// WHAT: named codes for the three server refusals the device sign-in path branches on.
// HOW TO EXTEND: when a wipe predicate or a lock policy changes, change it here and every caller
// moves together.
/// <summary>Sign-in refusal codes and their shared wipe/lock policy.</summary>
public static class SignInRefusal
{
    /// <summary>
    /// These literals match the ones PasswordChangeMessages.For switches on.
    /// </summary>
    public const string InvalidCredentials = "invalid_credentials";
    public const string AccountLocked = "account_locked";
    public const string AccountDeactivated = "account_deactivated";

    /// <summary>
    /// Must stay word-for-word identical to the lock arm in PasswordChangeMessages.For.
    /// </summary>
    public const string LockedMessage =
        "This account is temporarily locked after too many failed sign-in attempts. Wait a few minutes and try again.";
    public const string DeactivatedMessage = "This account has been deactivated.";

    // WHAT: a missing code, invalid credentials or a deactivated account wipe the local
    // credentials; a lock refusal deliberately KEEPS the cached credentials and session —
    // a locked account must stay reachable once the lockout clears.
    // ⚠️ WARNING: NEVER add account_locked to this predicate.
    public static bool WipesLocalCredentials(string? code) =>
        string.IsNullOrEmpty(code) || code == InvalidCredentials || code == AccountDeactivated;

    /// <summary>
    /// Plain ordinal equality: null or a differently-cased code returns false. An empty code is
    /// treated differently by WipesLocalCredentials, which wipes on empty as well as null.
    /// </summary>
    public static bool IsLocked(string? code) => code == AccountLocked;

    /// <summary>
    /// An exact match only. Deactivation both wipes local credentials and has its own message.
    /// </summary>
    public static bool IsDeactivated(string? code) => code == AccountDeactivated;

    // WHAT: the user-facing message for a lock or deactivation refusal; null for any other code.
    public static string? Message(string? code) => code switch
    {
        AccountLocked => LockedMessage,
        AccountDeactivated => DeactivatedMessage,
        _ => null
    };
}
