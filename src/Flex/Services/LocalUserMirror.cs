using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Services;

/// <summary>
/// Changes the local <see cref="ApplicationUser"/> to mirror a change made elsewhere, bringing the
/// local row in line with it and applying its privileges.
/// </summary>
internal static class LocalUserMirror
{
    private static readonly string[] StandardRoles = [FlexRoles.SystemAdmin, FlexRoles.OrganizationAdmin, FlexRoles.Manager, FlexRoles.User];

    /// <summary>Mirrors <see cref="ApplicationUser.IsActive"/>, which gates what the user can do.</summary>
    public static async Task<ApplicationUser?> SetActiveAsync(UserManager<ApplicationUser> users, string email, bool active)
    {
        // An unknown email changes nothing and returns null.
        var localUser = await users.FindByEmailAsync(email);
        if (localUser is not null)
        {
            localUser.IsActive = active;
            await users.UpdateAsync(localUser);
        }
        return localUser;
    }

    /// <summary>
    /// Keeps the local identity in step with a changed address. If the old address is not present
    /// locally, returns the user at the new address, if any; returns null if the update fails.
    /// </summary>
    public static async Task<ApplicationUser?> SetEmailAsync(UserManager<ApplicationUser> users, string oldEmail, string newEmail)
    {
        var localUser = await users.FindByEmailAsync(oldEmail);
        if (localUser is null)
        {
            return await users.FindByEmailAsync(newEmail);
        }

        localUser.Email = newEmail;
        // UserName is kept equal to Email, and the new address counts as confirmed.
        localUser.UserName = newEmail;
        localUser.EmailConfirmed = true;
        // This call also saves the changed address. Rotating the stamp invalidates sign-ins issued
        // before the change.
        var updated = await users.UpdateSecurityStampAsync(localUser);
        return updated.Succeeded ? localUser : null;
    }

    /// <summary>
    /// Assigns <paramref name="role"/> as the user's sole standard role, removing any other standard
    /// role they hold. Only the standard roles are touched, so any non-standard role an operator had
    /// granted is left intact.
    /// </summary>
    public static async Task<ApplicationUser?> SetStandardRoleAsync(UserManager<ApplicationUser> users, string email, string role)
    {
        var localUser = await users.FindByEmailAsync(email);
        if (localUser is null)
        {
            return null;
        }

        // Only standard roles are removed, so the user ends with exactly one of them. A role
        // already held is removed and then added back.
        var standard = (await users.GetRolesAsync(localUser)).Where(r => StandardRoles.Contains(r)).ToList();
        if (standard.Any())
        {
            await users.RemoveFromRolesAsync(localUser, standard);
        }
        await users.AddToRoleAsync(localUser, role);
        return localUser;
    }
}
