/*
 * Decides whether the current principal holds the permission named by a PermissionRequirement,
 * trying each source in a fixed order and stopping at the first success. An unauthenticated user
 * fails at once. API-key principals are judged only by their Permission claims. SystemAdmin passes
 * everything, and the three other built-in roles pass when their default permission list contains
 * the permission. Otherwise the user is loaded, each role named CustomRole_<number> is matched to
 * a CustomRoles row of the user's own organization, and that row's Permissions list is checked.
 * RequirePermission attaches the requirement to a policy so this handler is invoked.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Flex.Services;

/// <summary>
/// Authorization handler that supports both built-in roles and custom roles
/// </summary>
public class CustomRoleHandler : AuthorizationHandler<PermissionRequirement>
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<CustomRoleHandler> _logger;
    private readonly IRoleDisplayService _roleDisplayService;

    public CustomRoleHandler(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        IHttpContextAccessor httpContextAccessor,
        ILogger<CustomRoleHandler> logger,
        IRoleDisplayService roleDisplayService)
    {
        _context = context;
        _userManager = userManager;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _roleDisplayService = roleDisplayService;
    }

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        PermissionRequirement requirement)
    {
        // Every failure path returns without calling context.Fail, which only leaves the
        // requirement unmet, so another handler registered for PermissionRequirement could still
        // satisfy it.
        if (context.User == null || !context.User.Identity.IsAuthenticated)
        {
            _logger.LogInformation("Authorization failed: User not authenticated");
            return;
        }

        // API keys behave like a non-admin user: they never carry SystemAdmin/OrgAdmin
        // roles, and they authorize only for permissions present as Permission claims.
        if (IsApiKeyPrincipal(context.User))
        {
            if (context.User.HasClaim("Permission", requirement.Permission))
            {
                context.Succeed(requirement);
                _logger.LogInformation("Authorization succeeded: API key holds permission " + requirement.Permission);
            }
            else
            {
                _logger.LogInformation("Authorization failed: API key does not hold permission " + requirement.Permission);
            }
            return;
        }

        // Check for built-in roles first (backward compatibility)
        if (context.User.IsInRole("SystemAdmin"))
        {
            // SystemAdmin succeeds for any permission string, without consulting any permission
            // list.
            context.Succeed(requirement);
            _logger.LogInformation("Authorization succeeded: User is SystemAdmin");
            return;
        }

        // The built-in roles are tried one after another, so a user in several of them falls
        // through to the next role when one list lacks the permission; a Manager who is also a
        // User still passes on a permission found only in the User list.
        if (context.User.IsInRole("OrganizationAdmin") &&
            FlexRoles.DefaultPermissions["OrganizationAdmin"].Contains(requirement.Permission))
        {
            context.Succeed(requirement);
            _logger.LogInformation("Authorization succeeded: OrganizationAdmin has permission " + requirement.Permission);
            return;
        }

        if (context.User.IsInRole("Manager") &&
            FlexRoles.DefaultPermissions["Manager"].Contains(requirement.Permission))
        {
            context.Succeed(requirement);
            _logger.LogInformation("Authorization succeeded: Manager has permission " + requirement.Permission);
            return;
        }

        if (context.User.IsInRole("User") &&
            FlexRoles.DefaultPermissions["User"].Contains(requirement.Permission))
        {
            context.Succeed(requirement);
            _logger.LogInformation("Authorization succeeded: User has permission " + requirement.Permission);
            return;
        }

        // Check for custom roles
        var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Without a NameIdentifier claim there is no way to load the user for the custom-role
        // lookup.
        if (string.IsNullOrEmpty(userId))
        {
            _logger.LogInformation("Authorization failed: User ID not found");
            return;
        }

        // Roles are read from the user store rather than from the principal's claims, so
        // custom-role assignments made after sign-in are honoured here.
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            _logger.LogInformation("Authorization failed: User not found");
            return;
        }

        var roles = await _userManager.GetRolesAsync(user);
        foreach (var roleName in roles)
        {
            // A role such as "CustomRole_42" yields roleId 42; a name like "CustomRole_abc" fails
            // TryParse and is skipped, as are all names without the prefix.
            if (roleName.StartsWith("CustomRole_") && int.TryParse(roleName.Substring("CustomRole_".Length), out int roleId))
            {
                // Requiring the user's OrganizationId means a role id belonging to another
                // organization matches nothing and grants nothing; one query runs per custom role
                // name.
                var customRole = await _context.CustomRoles
                    .FirstOrDefaultAsync(r => r.Id == roleId && r.OrganizationId == user.OrganizationId);

                if (customRole != null)
                {
                    // A role whose Permissions list is null is treated as granting nothing.
                    var permissions = customRole.Permissions ?? new List<string>();
                    if (permissions.Contains(requirement.Permission))
                    {
                        context.Succeed(requirement);
                        _logger.LogInformation("Authorization succeeded: User has custom role " + customRole.Name + " with permission " + requirement.Permission);
                        return;
                    }
                }
            }
        }

        _logger.LogInformation("Authorization failed: User does not have permission " + requirement.Permission);
    }

    /// <summary>
    /// Every identity on the principal is checked, not only the primary one, so a principal
    /// carrying any authenticated ApiKey identity takes the claim-only path and skips the role
    /// checks entirely.
    /// </summary>
    private static bool IsApiKeyPrincipal(ClaimsPrincipal user)
    {
        foreach (var identity in user.Identities)
        {
            if (identity.IsAuthenticated && identity.AuthenticationType == "ApiKey")
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>
/// Authorization requirement for a specific permission string
/// </summary>
public class PermissionRequirement : IAuthorizationRequirement
{
    /// <summary>
    /// Compared against Permission claim values, the default role lists and custom-role permission
    /// lists.
    /// </summary>
    public string Permission { get; }

    public PermissionRequirement(string permission)
    {
        Permission = permission;
    }
}

/// <summary>
/// Extension methods for authorization policy builder
/// </summary>
public static class AuthorizationPolicyBuilderExtensions
{
    /// <summary>
    /// Adds a permission requirement to the policy
    /// </summary>
    public static AuthorizationPolicyBuilder RequirePermission(
        this AuthorizationPolicyBuilder builder,
        string permission)
    {
        // Returns the same builder so further requirements can be chained onto the policy.
        builder.AddRequirements(new PermissionRequirement(permission));
        return builder;
    }
}
