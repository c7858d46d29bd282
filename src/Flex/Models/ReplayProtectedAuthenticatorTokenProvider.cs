using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Models;

/// <summary>
/// Authenticator tokens with a one-step denylist. Standard TOTP validation accepts neighbouring
/// 30 second steps independently, so the same six digit code could sign the user in twice; this
/// provider records the last consumed step in a UserToken row (as an invariant-culture decimal) and
/// refuses any step at or before it.
/// </summary>
public sealed class ReplayProtectedAuthenticatorTokenProvider : AuthenticatorTokenProvider<ApplicationUser>
{
    /// <summary>The UserToken row's LoginProvider.</summary>
    public const string ReplayProvider = "[FlexSyncApi2fa]";

    /// <summary>The UserToken row's Name: the last consumed step, as an invariant-culture decimal.</summary>
    public const string LastStepName = "TotpLastStep";

    /// <summary>
    /// Forgets the consumed step so the same code can be validated again; the protection resumes at
    /// the next successful validation.
    /// </summary>
    public static Task<IdentityResult> ForgetReplayStepAsync(UserManager<ApplicationUser> users, ApplicationUser user)
        => users.RemoveAuthenticationTokenAsync(user, ReplayProvider, LastStepName);

    public override async Task<bool> ValidateAsync(string purpose, string token, UserManager<ApplicationUser> manager, ApplicationUser user)
    {
        // The clock is read once, so the matched step and the replay check refer to the same
        // instant.
        long? step = AuthenticatorTotp.MatchStep(await manager.GetAuthenticatorKeyAsync(user), token, DateTime.UtcNow);
        if (step is null)
        {
            return false;
        }

        // NumberStyles.None admits digits only. A missing or unparsable row applies no denylist
        // and the code is accepted. If the last step is 1000, steps 999 and 1000 are refused and
        // 1001 passes.
        if (long.TryParse(await manager.GetAuthenticationTokenAsync(user, ReplayProvider, LastStepName),
                NumberStyles.None, CultureInfo.InvariantCulture, out long lastStep) && step.Value <= lastStep)
        {
            return false;
        }

        // A step that cannot be recorded (a failed result or a DbUpdateException) is a refusal, not a confirm.
        try
        {
            // The new step is recorded before success is reported. A code counts as valid only
            // once its step is stored.
            return (await manager.SetAuthenticationTokenAsync(user, ReplayProvider, LastStepName, step.Value.ToString(CultureInfo.InvariantCulture))).Succeeded;
        }
        catch (DbUpdateException)
        {
            return false;
        }
    }
}
