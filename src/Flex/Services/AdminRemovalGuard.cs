using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Flex.Services;

/// <summary>
/// Applies <see cref="AdminRemovalRules"/> using the given <see cref="UserManager{TUser}"/>, so the
/// counts describe the same store the roles are written to.
/// </summary>
public static class AdminRemovalGuard
{
    /// <summary>
    /// With <paramref name="enforceLastAdmin"/> false the last-admin floor is disabled, so the
    /// target may be the last active admin. The anti-lockout floor still applies.
    /// </summary>
    public static async Task<string?> DirectChangeRefusalAsync(
        UserManager<ApplicationUser> users,
        ApplicationUser actor,
        ApplicationUser target,
        bool? newActive,
        string? newRole,
        bool enforceLastAdmin)
    {
        var targetsRank = FlexRoles.StandardRank(await users.GetRolesAsync(target));
        // Anything that isn't a removal returns null without counting admins.
        if (!AdminRemovalRules.IsRemoval(targetsRank, target.IsActive, newActive, newRole))
        {
            return null;
        }

        var actorIsSystemAdmin = await users.IsInRoleAsync(actor, FlexRoles.SystemAdmin);

        // int.MaxValue means no count can reach the floor, which is how enforceLastAdmin false
        // disables the last-admin check.
        var activeAdminsOnTarget = int.MaxValue;
        if (enforceLastAdmin)
        {
            // Only the other active organization admins in the target's own organization count.
            var inOrganization = await users.GetUsersInRoleAsync(FlexRoles.OrganizationAdmin);
            activeAdminsOnTarget = inOrganization.Count(u => u.OrganizationId == target.OrganizationId && u.IsActive && u.Id != target.Id);
        }

        return AdminRemovalRules.DirectChangeRefusal(actorIsSystemAdmin, true, target.IsActive, activeAdminsOnTarget);
    }
}
