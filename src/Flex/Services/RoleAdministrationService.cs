/*
 * Maintains per-organisation custom roles and computes the permission set a list of role names
 * grants. Each custom role is a database row plus an Identity role named by prefix and row id,
 * which user assignment and PermissionsForRolesAsync resolve back to the row. Create and update
 * run ValidateAsync, which checks shape, grantability against the actor's own effective set and an
 * optional ceiling, then the name-uniqueness check before writing. Delete clears Identity
 * assignments and the Identity role before removing the row, and stops early if any step fails.
 * Every lookup and write is scoped to the caller's organisation.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Owns organisation custom-role maintenance and the permission arithmetic behind a principal's effective set.
/// </summary>
public sealed class RoleAdministrationService : IRoleAdministrationService
{
    /// <summary>
    /// An Identity role named this prefix followed by a decimal id stands for the custom role row
    /// with that id. IdentityRoleName builds the name and CustomRoleIdOf parses it back with an
    /// ordinal, case-sensitive prefix match.
    /// </summary>
    public const string CustomRolePrefix = "CustomRole_";

    /// <summary>Character limit on a role name.</summary>
    public const int NameMaxLength = 50;

    /// <summary>Character limit on a role description.</summary>
    public const int DescriptionMaxLength = 200;

    public const string DuplicateNameMessage = "A role with this name already exists.";

    public const string RoleNotFoundMessage = "The requested role does not exist.";

    /// <summary>
    /// Pluralises on the count: 1 gives "1 account" and 3 gives "3 accounts".
    /// </summary>
    public static string InUseMessage(int n) =>
        $"The role is assigned to {n} account{(n == 1 ? "" : "s")}. Remove it from them first, or delete with unassignUsers so they lose it.";

    /// <summary>
    /// The database context and the Identity managers are used together, so one custom role spans
    /// both the CustomRoles table and the Identity role store.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _users;
    private readonly RoleManager<IdentityRole> _roles;
    private readonly ILogger<RoleAdministrationService> _logger;

    public RoleAdministrationService(
        ApplicationDbContext db,
        UserManager<ApplicationUser> users,
        RoleManager<IdentityRole> roles,
        ILogger<RoleAdministrationService> logger)
    {
        _db = db;
        _users = users;
        _roles = roles;
        _logger = logger;
    }

    // ---- Identity-role naming ---------------------------------------------

    public static string IdentityRoleName(int customRoleId) => CustomRolePrefix + customRoleId;

    /// <summary>The custom role id carried by an Identity role name, or null for a built-in.</summary>
    public static int? CustomRoleIdOf(string roleName) =>
        roleName.StartsWith(CustomRolePrefix, StringComparison.Ordinal)
        && int.TryParse(roleName.AsSpan(CustomRolePrefix.Length), out var id)
            ? id
            : null;

    /// <summary>
    /// Human description for a built-in role.
    /// </summary>
    public static string DescribeBuiltIn(string roleName) => roleName switch
    {
        "SystemAdmin" => "Full system access with all permissions",
        "OrganizationAdmin" => "Organization administrator with user and content management",
        "Manager" => "Manager with inventory and location management access",
        "User" => "Basic user with view-only access",
        _ => "Custom role",
    };

    // ---- Listing -----------------------------------------------------------

    public async Task<IReadOnlyList<RoleSummary>> ListRolesAsync(int organizationId, CancellationToken ct = default)
    {
        // Built-ins first, in their defined order.
        var result = UserAdminRules.AssignableRoles
            .Select(r => new RoleSummary(null, r, DescribeBuiltIn(r), true,
                FlexRoles.StandardRank(r),
                FlexRoles.DefaultPermissions[r].ToList(),
                null, null))
            .ToList();

        // Custom roles are organisation-scoped; a role of another tenant is not visible.
        var custom = await _db.CustomRoles
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId)
            .OrderBy(r => r.Name)
            .ThenBy(r => r.Id)
            .ToListAsync(ct);

        // Custom roles follow the built-ins, sorted by name and then by id so that equal names
        // keep a stable order.
        result.AddRange(custom.Select(ToSummary));
        return result;
    }

    /// <summary>
    /// Projection of one custom role.
    /// </summary>
    public static RoleSummary ToSummary(CustomRole r) => new(
        r.Id, r.Name, r.Description ?? "", false,
        // Custom roles carry no rank.
        0, r.Permissions, r.CreatedAt, r.UpdatedAt);

    /// <summary>
    /// Resolves the user's Identity roles through the same union PermissionsForRolesAsync uses,
    /// then keeps only catalogue entries found in that union. GroupBy keeps categories in order of
    /// first appearance and catalogue order within each, so the result groups by category rather
    /// than following plain catalogue order.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGrantablePermissionsAsync(ApplicationUser user, CancellationToken ct = default)
    {
        var roleNames = await _users.GetRolesAsync(user);
        var granted = await PermissionsForRolesAsync(roleNames, user.OrganizationId, ct);

        // The catalogue's names the caller holds, grouped by category.
        return FlexPermissions.All
            .Where(p => granted.Contains(p.Name))
            .GroupBy(p => p.Category)
            .SelectMany(g => g)
            .Select(p => p.Name)
            .ToList();
    }

    // ---- The functional effective set -------------------------------------

    public Task<IReadOnlySet<string>> PermissionsForRolesAsync(
        IEnumerable<string> roleNames, int organizationId, CancellationToken ct = default)
        => PermissionsForRolesAsync(_db, roleNames, organizationId, ct);

    /// <summary>
    /// The union of what the named roles grant, resolved against <paramref name="db"/>.
    /// <para>
    /// SystemAdmin holds every catalogued permission. A built-in holds its table row. A
    /// <c>CustomRole_{id}</c> holds that <b>organisation's</b> role's <b>own</b> permissions — read
    /// over <c>AsNoTracking</c>. A name it cannot resolve — a role that no longer exists, or one
    /// of another tenant — resolves to nothing.
    /// </para>
    /// </summary>
    public static async Task<IReadOnlySet<string>> PermissionsForRolesAsync(
        ApplicationDbContext db, IEnumerable<string> roleNames, int organizationId, CancellationToken ct = default)
    {
        // Materialised once because the names are read twice, by Contains and by the loop, and a
        // lazy sequence would otherwise be enumerated twice.
        var roles = roleNames.ToList();
        // Permission names are matched ordinally, so they must match case exactly.
        var granted = new HashSet<string>(StringComparer.Ordinal);

        // SystemAdmin is granted the whole catalogue, whatever its own table row holds.
        if (roles.Contains("SystemAdmin"))
            granted.UnionWith(FlexPermissions.All.Select(p => p.Name));

        var customIds = new List<int>();
        foreach (var role in roles)
        {
            // A name found in the built-in table is taken as a built-in even if it also looks like
            // a custom-role name. A name that is neither, such as "CustomRole_x" whose suffix does
            // not parse, adds nothing.
            if (FlexRoles.DefaultPermissions.TryGetValue(role, out var builtIn))
                granted.UnionWith(builtIn);
            else if (CustomRoleIdOf(role) is int customId)
                customIds.Add(customId);
        }

        // The query is skipped when no custom names appeared, so an all-built-in list needs no
        // database round trip.
        if (customIds.Count > 0)
        {
            // Filtering on the organisation drops ids of other tenants and ids with no row. For
            // example, ["Manager", "CustomRole_7"] unions Manager's row with role 7's permissions
            // only if role 7 belongs to this organisation.
            var customs = await db.CustomRoles
                .AsNoTracking()
                .Where(r => customIds.Contains(r.Id) && r.OrganizationId == organizationId)
                .ToListAsync(ct);

            foreach (var custom in customs)
                granted.UnionWith(custom.Permissions);
        }

        return granted;
    }

    /// <summary>
    /// Completes synchronously and returns the first permission BeyondLimit reports, or null when
    /// it reports none.
    /// </summary>
    public Task<string?> FirstUngrantedAsync(
        IEnumerable<string> granted, IReadOnlyCollection<string> keyPermissions, CancellationToken ct = default)
        => Task.FromResult(UserAdminRules.BeyondLimit(granted, keyPermissions).FirstOrDefault());

    // ---- Custom-role maintenance ------------------------------------------

    public async Task<CustomRoleWriteResult> CreateCustomRoleAsync(
        ApplicationUser actor, CustomRoleWriteRequest request, IReadOnlyCollection<string>? keyPermissions,
        CancellationToken ct = default)
    {
        var name = request.Name;
        // A null list becomes empty, and duplicates collapse ordinally, so ["a","a"] is stored as
        // ["a"].
        var permissions = (request.Permissions ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();

        // On create a name is required. Validation runs before the uniqueness query.
        var invalid = await ValidateAsync(actor, name, required: true, request.Description, permissions, keyPermissions, ct);
        if (invalid is not null) return invalid;

        // Here name is not null, because validation with required set rejects null and whitespace
        // names.
        if (await NameTakenAsync(actor.OrganizationId, name!, exceptId: null, ct))
            return Duplicate();

        var role = new CustomRole
        {
            Name = name!,
            Description = request.Description ?? "",
            OrganizationId = actor.OrganizationId,
            CreatedById = actor.Id,
            Permissions = permissions,
        };
        // SaveChanges must run first so the database assigns role.Id, which the Identity role name
        // is built from.
        _db.CustomRoles.Add(role);
        await _db.SaveChangesAsync(ct);
        await _roles.CreateAsync(new IdentityRole(IdentityRoleName(role.Id)));

        _logger.LogInformation("Custom role {Name} (ID: {Id}) created by user {User}", role.Name, role.Id, actor.UserName);
        return new CustomRoleWriteResult { Outcome = CustomRoleWriteOutcome.Success, Role = role };
    }

    public async Task<CustomRoleWriteResult> UpdateCustomRoleAsync(
        ApplicationUser actor, int id, CustomRoleWriteRequest request, IReadOnlyCollection<string>? keyPermissions,
        CancellationToken ct = default)
    {
        // The lookup is tracked, so the edits below are saved by the later SaveChangesAsync. A
        // role of another organisation reports NotFound, just like a missing id.
        var role = await _db.CustomRoles.FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == actor.OrganizationId, ct);
        if (role is null)
            return new CustomRoleWriteResult { Outcome = CustomRoleWriteOutcome.NotFound, Message = RoleNotFoundMessage };

        var name = request.Name;
        // Null here means leave the permissions unchanged, unlike an empty list, which clears
        // them. Validation still receives an empty list so the checks can run.
        var permissions = request.Permissions?.Distinct(StringComparer.Ordinal).ToList();

        var invalid = await ValidateAsync(
            actor, name, required: false, request.Description, permissions ?? new List<string>(), keyPermissions, ct);
        if (invalid is not null) return invalid;

        // "Any other role" excludes this one, so renaming to its own name is allowed.
        if (name is not null && await NameTakenAsync(actor.OrganizationId, name, exceptId: id, ct))
            return Duplicate();

        // Only the fields the request supplies are overwritten, which gives partial-update
        // semantics.
        if (name is not null) role.Name = name;
        if (request.Description is not null) role.Description = request.Description;
        if (permissions is not null) role.Permissions = permissions;

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Custom role {Name} (ID: {Id}) updated by user {User}", role.Name, role.Id, actor.UserName);
        return new CustomRoleWriteResult { Outcome = CustomRoleWriteOutcome.Success, Role = role };
    }

    public async Task<CustomRoleDeleteResult> DeleteCustomRoleAsync(
        ApplicationUser actor, int id, bool unassignUsers, CancellationToken ct = default)
    {
        // This uses the same organisation-scoped lookup as update, so a role of another tenant
        // cannot be deleted.
        var role = await _db.CustomRoles.FirstOrDefaultAsync(r => r.Id == id && r.OrganizationId == actor.OrganizationId, ct);
        if (role is null)
            return new CustomRoleDeleteResult { Outcome = CustomRoleDeleteOutcome.NotFound, Message = RoleNotFoundMessage };

        var identityName = IdentityRoleName(role.Id);
        // Holders come from Identity assignments under the derived role name, not from the
        // CustomRoles row.
        var holders = await _users.GetUsersInRoleAsync(identityName);

        // Still assigned and not asked to unassign: nothing changes.
        if (holders.Count > 0 && !unassignUsers)
        {
            // An InUse result reports the count and leaves every assignment, the Identity role and
            // the row untouched.
            return new CustomRoleDeleteResult
            {
                Outcome = CustomRoleDeleteOutcome.InUse,
                AssignedUserCount = holders.Count,
                Message = InUseMessage(holders.Count),
                Role = role,
            };
        }

        // Remove holders one at a time, then the Identity role, then the row. A failure aborts,
        // with whatever was already removed staying removed.
        foreach (var user in holders)
        {
            // A failed removal returns right away with the Identity errors joined by "; ". Users
            // processed earlier stay unassigned, and the role itself remains.
            var r = await _users.RemoveFromRoleAsync(user, identityName);
            if (!r.Succeeded)
                return DeleteFailed("Could not remove the role from " + user.UserName + ": "
                    + string.Join("; ", r.Errors.Select(e => e.Description)), role);
        }

        // The Identity role may be absent, for example if it was never created, and then only the
        // row is removed.
        var identityRole = await _roles.FindByNameAsync(identityName);
        if (identityRole is not null)
        {
            var deleted = await _roles.DeleteAsync(identityRole);
            if (!deleted.Succeeded)
                return DeleteFailed("Could not delete the role: "
                    + string.Join("; ", deleted.Errors.Select(e => e.Description)), role);
        }

        // The row is removed last, so any earlier failure leaves it in place and the delete can be
        // retried.
        _db.CustomRoles.Remove(role);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Custom role {Name} (ID: {Id}) deleted by user {User}; removed from {Count} account(s)",
            role.Name, role.Id, actor.UserName, holders.Count);
        // With two holders and name "Ops" the message reads "Role 'Ops' deleted and removed from 2
        // account(s).", and with none it reads "Role 'Ops' deleted.".
        return new CustomRoleDeleteResult
        {
            Outcome = CustomRoleDeleteOutcome.Success,
            AssignedUserCount = holders.Count,
            Role = role,
            Message = $"Role '{role.Name}' deleted" + (holders.Count > 0 ? $" and removed from {holders.Count} account(s)." : "."),
        };
    }

    /// <summary>
    /// Logs the failure as a warning and returns a Failed result carrying the role and the message,
    /// without further changes.
    /// </summary>
    private CustomRoleDeleteResult DeleteFailed(string message, CustomRole role)
    {
        _logger.LogWarning("Deleting custom role {Name} (ID: {Id}) failed: {Message}", role.Name, role.Id, message);
        return new CustomRoleDeleteResult
        {
            Outcome = CustomRoleDeleteOutcome.Failed,
            Message = message,
            Role = role,
        };
    }

    /// <summary>
    /// The error is keyed to the "name" field so a form can place it beside the name input.
    /// </summary>
    private static CustomRoleWriteResult Duplicate() => new()
    {
        Outcome = CustomRoleWriteOutcome.DuplicateName,
        Message = DuplicateNameMessage,
        Errors = new List<(string Field, string Message)> { ("name", DuplicateNameMessage) },
    };

    /// <summary>
    /// Everything both writes check before the uniqueness query. Returns null when valid:
    /// the shape rules, grantability and the anti-escalation limit.
    /// </summary>
    private async Task<CustomRoleWriteResult?> ValidateAsync(
        ApplicationUser actor, string? name, bool required, string? description,
        IReadOnlyList<string> permissions, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct)
    {
        // The name checks form one else-if chain, so at most one name error is reported. On update
        // a null name passes because it means unchanged, while "" or "  " gets "cannot be blank".
        var errors = new List<(string Field, string Message)>();

        if (required && string.IsNullOrWhiteSpace(name))
            errors.Add(("name", "Role name is required"));
        else if (name is not null && string.IsNullOrWhiteSpace(name))
            errors.Add(("name", "Role name cannot be blank"));
        else if (name?.Length > NameMaxLength)
            errors.Add(("name", $"Role name cannot be longer than {NameMaxLength} characters"));

        if (description?.Length > DescriptionMaxLength)
            errors.Add(("description", $"Description cannot be longer than {DescriptionMaxLength} characters"));

        // Shape first (a catalogued name), then grantability, then the limit.
        var unknown = permissions.Where(p => FlexPermissions.All.All(d => d.Name != p)).ToList();
        // Any permission not in the catalogue is a shape error, reported together with any name
        // and description errors.
        if (unknown.Count > 0)
            errors.Add(("permissions", "Unknown permission(s): " + string.Join(", ", unknown)));

        // Shape errors stop validation before the grantability lookup hits the database. Message
        // carries the first error, and Errors carries all of them.
        if (errors.Count > 0)
            return new CustomRoleWriteResult { Outcome = CustomRoleWriteOutcome.ValidationFailed, Message = errors[0].Message, Errors = errors };

        // Grantability over the actor's roles (the actor may hold several) and their own custom
        // permissions: nobody may grant what they do not hold.
        var grantable = await GetGrantablePermissionsAsync(actor, ct);
        // Each requested permission must be in the actor's own effective set. Forbidden then lists
        // one error per refused permission, and Message names only the first.
        var ungrantable = permissions.Where(p => !grantable.Contains(p)).ToList();
        if (ungrantable.Count > 0)
        {
            var msg = "You don't have access to assign the permission: " + ungrantable[0];
            return new CustomRoleWriteResult
            {
                Outcome = CustomRoleWriteOutcome.Forbidden,
                Message = msg,
                Errors = ungrantable.Select(p => ("permissions", "You don't have access to assign the permission: " + p)).ToList(),
            };
        }

        // `keyPermissions` null means no ceiling.
        if (keyPermissions is not null)
        {
            // Permissions that BeyondLimit reports against the supplied ceiling are refused as
            // Forbidden, with one combined message.
            var beyond = UserAdminRules.BeyondLimit(permissions, keyPermissions);
            if (beyond.Count > 0)
            {
                var msg = UserAdminRules.BeyondLimitMessage(beyond);
                return new CustomRoleWriteResult
                {
                    Outcome = CustomRoleWriteOutcome.Forbidden,
                    Message = msg,
                    Errors = new List<(string Field, string Message)> { ("permissions", msg) },
                };
            }
        }

        // Null signals success. The caller then runs the uniqueness query.
        return null;
    }

    /// <summary>
    /// Case-insensitive, against the organisation's other roles and the built-ins (always scoped
    /// to the caller's organisation).
    /// </summary>
    private async Task<bool> NameTakenAsync(int organizationId, string name, int? exceptId, CancellationToken ct)
    {
        // Matching is case-insensitive, so "Ops" and "ops" collide. Any name in FlexRoles.AllRoles
        // is also reserved, so a custom role cannot share a name with a built-in.
        var lower = name.ToLower();
        var taken = await _db.CustomRoles.AnyAsync(
            r => r.Name.ToLower() == lower && r.OrganizationId == organizationId && (exceptId == null || r.Id != exceptId),
            ct);
        return taken || FlexRoles.AllRoles.Any(r => r.ToLower() == lower);
    }
}
