using System.Security.Claims;
using Flex.Models;

namespace Flex.Extensions;

public static class ClaimsPrincipalExtensions
{
    /// <summary>
    /// Whether the principal holds the permission, read from its claims as CustomRoleHandler reads
    /// them: an API key holds only its "Permission" claims; a signed-in user holds everything as
    /// SystemAdmin, else the default permissions of each built-in role and any "Permission" claim.
    /// Custom roles are looked up in the database by the policy handler only, so they add nothing here.
    /// </summary>
    public static bool HasPermission(this ClaimsPrincipal principal, string permission)
    {
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return false;
        }

        if (principal.HasClaim("Permission", permission))
        {
            return true;
        }

        // API keys never carry roles; a role claim next to an ApiKey identity grants nothing.
        if (principal.Identities.Any(i => i.IsAuthenticated && i.AuthenticationType == "ApiKey"))
        {
            return false;
        }

        if (principal.IsInRole(FlexRoles.SystemAdmin))
        {
            return true;
        }

        return FlexRoles.DefaultPermissions.Any(role =>
            role.Key != FlexRoles.SystemAdmin && principal.IsInRole(role.Key) && role.Value.Contains(permission));
    }
}
