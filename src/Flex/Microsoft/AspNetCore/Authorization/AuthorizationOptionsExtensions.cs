using Flex.Models;
using Flex.Services;

namespace Microsoft.AspNetCore.Authorization;

/// <summary>
/// Registers a named authorization policy per Flex permission, sourced from
/// the <see cref="FlexPermissions"/> catalog.
/// </summary>
public static class AuthorizationOptionsExtensions
{
    /// <summary>
    /// Adds one policy per permission in <see cref="FlexPermissions.All"/>,
    /// each requiring that single permission.
    /// </summary>
    public static AuthorizationOptions AddFlexPermissionPolicies(this AuthorizationOptions options)
    {
        // The policy name is the permission name, so an endpoint marked [Authorize(Policy =
        // permission)] resolves here; AddPolicy replaces an existing policy of the same name, so a
        // duplicate name in the catalog keeps only the last one.
        foreach (var permission in FlexPermissions.All)
        {
            options.AddPolicy(permission.Name, policy => policy.RequirePermission(permission.Name));
        }

        // "SuperAdmin" (BundleTemplates Create) is the platform's top role, not a permission.
        options.AddPolicy("SuperAdmin", policy => policy.RequireRole(FlexRoles.SystemAdmin));

        // "DeleteItems" (the inventory item delete) is no right of its own in the catalog: it asks
        // for ManageInventory, the right every other inventory delete and restore asks for.
        options.AddPolicy("DeleteItems", policy => policy.RequirePermission(FlexPermissions.ManageInventory));

        return options;
    }
}
