using Flex.Models;
using Flex.ViewModels.Users;

namespace Flex.Services;

/// <summary>
/// Write-side service for custom roles and the running-user permission cascade.
/// Models / ViewModels only; organization derived from the acting user (never a
/// URL segment). Every mutation is permission-gated AND runs an explicit
/// escalation check — the running user may never grant a permission it does not
/// itself hold (Identity omnipotency bypasses <c>HasPermissionAsync</c>, so the
/// guard cannot rely on it).
/// </summary>
public interface IRoleAdministrationService
{
    /// <summary>
    /// All roles the administration screen may display: BUILT-IN roles only
    /// (client-delivered and custom roles are EXCLUDED — no scoping escape
    /// hatch, no row/aggregate leak) plus the Default Check roles, org-scoped;
    /// user counts for the acting org. </summary>
    Task<IReadOnlyList<RoleSummary>> ListRolesAsync(int organizationId, CancellationToken ct = default);

    /// <summary>
    /// The custom-role permission editor checklist — the UNION of every
    /// <c>"&lt;Category&gt;: &lt;Action&gt;"</c> key available to the running user
    /// (sorted case-insensitively). Identity omnipotency means a BARE
    /// RoleManager.Permissions for an all-role admin is empty; this lists ALL
    /// PermissionSeeder keys when the user bypasses, else role + user
    /// <c>RoleClaims</c> values. Only a granted subset may be assigned
    /// (escalation guard).
    /// </summary>
    Task<IReadOnlyList<string>> GetGrantablePermissionsAsync(ApplicationUser user, CancellationToken ct = default);

    /// <summary>
    /// Union of effective permission keys demonstrably held by a co-assignment (the org-scoped
    /// <c>UserRolesByOrg</c> set, which already resolves Default Check Roles, plus built-ins granted via role LABEL).
    /// Used by user create/edit to refuse co-assigned roles that would grant authority outside the actor's own value.
    /// </summary>
    Task<IReadOnlySet<string>> PermissionsForRolesAsync(IEnumerable<string> roleNames, int organizationId, CancellationToken ct = default);

    /// <summary>
    /// The first of the granted permissions an API key does not hold (catalog order), or null when
    /// the key holds them all.
    /// </summary>
    Task<string?> FirstUngrantedAsync(IEnumerable<string> granted, IReadOnlyCollection<string> keyPermissions, CancellationToken ct = default);

    /// <summary>
    /// keyPermissions is the requested grant set. The actor is passed so the escalation guard can
    /// refuse any key the actor does not hold itself.
    /// </summary>
    Task<CustomRoleWriteResult> CreateCustomRoleAsync(ApplicationUser actor, CustomRoleWriteRequest request, IReadOnlyCollection<string> keyPermissions, CancellationToken ct = default);
    /// <summary>
    /// Runs the same escalation check as create. The organization comes from the actor, never from
    /// the role id alone.
    /// </summary>
    Task<CustomRoleWriteResult> UpdateCustomRoleAsync(ApplicationUser actor, int id, CustomRoleWriteRequest request, IReadOnlyCollection<string> keyPermissions, CancellationToken ct = default);
    /// <summary>
    /// Delete has its own result type rather than CustomRoleWriteResult. unassignUsers is the
    /// caller's choice about users still holding the role.
    /// </summary>
    Task<CustomRoleDeleteResult> DeleteCustomRoleAsync(ApplicationUser actor, int id, bool unassignUsers, CancellationToken ct = default);
}
