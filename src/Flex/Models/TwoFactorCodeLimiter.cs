using System.Globalization;
using Microsoft.AspNetCore.Identity;

namespace Flex.Models;

/// <summary>
/// The per-account ledger of consecutive failed attempts to answer a sign-in's second factor,
/// locking the account for a while once too many have piled up.
/// </summary>
public static class TwoFactorCodeLimiter
{
    /// <summary>The number of failed attempts that locks the account.</summary>
    public const int MaxFailedCodes = 5;

    /// <summary>
    /// How long an account stays locked once the limit is reached. Attempts against a locked
    /// account are refused without being recorded, so the lock lapses on schedule.
    /// </summary>
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(5);

    /// <summary>Where the ledger lives: a user token under a private provider name.</summary>
    public const string LoginProvider = "[Flex2fa]";

    /// <summary>The token name within <see cref="LoginProvider"/>.</summary>
    public const string StateName = "CodeFailures";

    /// <summary>Whether the account's sign-in is locked right now. An empty or unreadable token
    /// reads as unlocked: a malformed value must never hold an account out.</summary>
    public static async Task<bool> IsLockedAsync(
        UserManager<ApplicationUser> users, ApplicationUser user, DateTimeOffset nowUtc)
    {
        var (_, until) = Parse(await users.GetAuthenticationTokenAsync(user, LoginProvider, StateName));
        // The comparison is strict, so at the exact expiry instant the account is already
        // unlocked.
        return until is not null && until.Value > nowUtc;
    }

    /// <summary>
    /// Records one failed code against the account. While a lock runs it returns Locked and writes
    /// nothing. NotRecorded means the store refused the write.
    /// </summary>
    public static async Task<TwoFactorAttempt> BeginAttemptAsync(
        UserManager<ApplicationUser> users, ApplicationUser user, DateTimeOffset nowUtc)
    {
        var (failures, until) = Parse(await users.GetAuthenticationTokenAsync(user, LoginProvider, StateName));
        // A lapsed lock starts a fresh count.
        if (until is not null)
        {
            if (until.Value > nowUtc)
                return TwoFactorAttempt.Locked;
            // After a lapsed lock this attempt counts as the first, not as the sixth.
            failures = 0;
        }
        failures++;
        // The stored form is the count alone below the limit, e.g. "3". At the limit it is the
        // count, "|", and the UTC lock expiry in round-trip "O" form.
        var stored = failures >= MaxFailedCodes
            ? failures + "|" + (nowUtc + LockDuration).UtcDateTime.ToString("O", CultureInfo.InvariantCulture)
            : failures.ToString(CultureInfo.InvariantCulture);
        var written = await users.SetAuthenticationTokenAsync(user, LoginProvider, StateName, stored);
        return written.Succeeded ? TwoFactorAttempt.Failed : TwoFactorAttempt.NotRecorded;
    }

    /// <summary>Forget the account's run of failed attempts. The token is only removed when one is
    /// stored, which saves a write on the ordinary path.</summary>
    public static async Task ResetAsync(UserManager<ApplicationUser> users, ApplicationUser user)
    {
        if (await users.GetAuthenticationTokenAsync(user, LoginProvider, StateName) is not null)
            await users.RemoveAuthenticationTokenAsync(user, LoginProvider, StateName);
    }

    /// <summary>
    /// An unreadable count reads as 0, and a missing or unreadable expiry reads as no lock.
    /// AssumeUniversal matches the UTC value written in BeginAttemptAsync.
    /// </summary>
    private static (int Failures, DateTimeOffset? Until) Parse(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return (0, null);
        var parts = value.Split('|');
        var failures = int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        return (failures, parts.Length > 1
                          && DateTimeOffset.TryParse(parts[1], CultureInfo.InvariantCulture,
                                 DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until)
            ? until
            : null);
    }
}
