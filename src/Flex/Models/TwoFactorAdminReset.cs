using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Models;

/// <summary>
/// What the admin reset of one account's second-factor sign-in decides: who may reset whom, how
/// the reply wording depends on the account's organization, and how the server's answer is read.
/// The database work lives in <see cref="ResetAsync"/> below.
/// </summary>
public static class TwoFactorAdminReset
{
    /// <summary>
    /// Whether a caller of the given rank may reset a user's second factor: never their own
    /// account, and only for someone entrusted less than themselves.
    /// </summary>
    public static bool CanReset(int callerRank, int targetRank, bool isSelf) =>
        !isSelf && callerRank > targetRank;

    /// <summary>
    /// The server's own answer about whether it still requires two-factor sign-in — the
    /// organization-requirement boolean out of a reply's body. Null when the body carries no such
    /// answer, which means "unknown" to the reader: an unreadable reply must never become a wrong
    /// definitive claim.
    /// </summary>
    public static bool? ServerReportedRequirement(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The name matches in any letter case, but only a JSON true or false counts; "true" as
            // a string or 1 does not. A root that is not an object makes EnumerateObject throw
            // InvalidOperationException, which is caught below.
            foreach (var property in doc.RootElement.EnumerateObject().Where(p =>
                         string.Equals(p.Name, "organizationRequiresTwoFactor", StringComparison.OrdinalIgnoreCase)))
                if (property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    return property.Value.GetBoolean();
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        // Malformed JSON, a non-object root and a missing or non-boolean property all end here as
        // unknown.
        return null;
    }

    /// <summary>
    /// What reset message an account should see: the wording depends on whether the account's
    /// organization still requires two-factor sign-in, because only then must they set up a new
    /// authenticator app before signing in to the desktop, office and phone apps.
    /// </summary>
    public static string SuccessMessage(string email, bool organizationRequiresTwoFactor) =>
        organizationRequiresTwoFactor
            ? $"Two-factor sign-in was reset for {email}. Your organization requires it, so they must set up a new authenticator app in the Flex web app (Account → Settings) before they can sign in to the desktop, office or phone app."
            : $"Two-factor sign-in is off for {email}. They can set it up again from Account → Settings.";

    /// <summary>
    /// Reset the account's second-factor sign-in — the "I lost my phone, let me in" escape: turns
    /// off two-factor sign-in, replaces the authenticator key, forgets the replay-guard step and
    /// clears the failed-attempt ledger so the next sign-in starts clean. The target must be in the
    /// caller's organization unless the caller is a system administrator, and the caller must
    /// outrank the target; a target the caller cannot reach reports
    /// <see cref="TwoFactorAdminResetOutcome.NotFound"/> exactly as if the account did not exist.
    /// Resetting one's own second factor is never offered here.
    /// </summary>
    public static async Task<(TwoFactorAdminResetOutcome Outcome, ApplicationUser? Target)> ResetAsync(
        UserManager<ApplicationUser> users, ApplicationUser caller, string targetEmail)
    {
        // A blank address reports NotFound, the same as an unknown account.
        if (string.IsNullOrWhiteSpace(targetEmail))
            return (TwoFactorAdminResetOutcome.NotFound, null);
        var callerRank = FlexRoles.StandardRank(await users.GetRolesAsync(caller));
        var normalizedEmail = users.NormalizeEmail(targetEmail.Trim());
        // The organization filter is part of the query, so an account outside the caller's reach
        // is indistinguishable from a missing one. Callers at SystemAdmin rank or above search
        // every organization.
        var target = await users.Users
            .Where(u => u.NormalizedEmail == normalizedEmail
                        && (callerRank >= FlexRoles.StandardRank("SystemAdmin")
                            || u.OrganizationId == caller.OrganizationId))
            .FirstOrDefaultAsync();
        if (target == null)
            return (TwoFactorAdminResetOutcome.NotFound, null);
        var targetRank = FlexRoles.StandardRank(await users.GetRolesAsync(target));
        // Self is decided by Id, not by email. Refused still returns the target, which is only
        // ever within the caller's reach.
        if (!CanReset(callerRank, targetRank, target.Id == caller.Id))
            return (TwoFactorAdminResetOutcome.Refused, target);
        // Turn the second factor off and clear its state, then start the failed-attempt count over.
        await users.SetTwoFactorEnabledAsync(target, false);
        // A new key means codes from the old app entry no longer match.
        await users.ResetAuthenticatorKeyAsync(target);
        await ReplayProtectedAuthenticatorTokenProvider.ForgetReplayStepAsync(users, target);
        // Otherwise a lock left by earlier wrong codes would keep holding the account out after
        // the reset.
        await TwoFactorCodeLimiter.ResetAsync(users, target);
        return (TwoFactorAdminResetOutcome.Reset, target);
    }
}
