/*
 * Exposes an organization's account and role administration as MCP tools. Each tool first checks a
 * permission through _caller.RequirePermission. Write tools then resolve the acting account with
 * RequireActorAsync, reject over-long arguments, and call the user or role administration service,
 * passing _caller.Permissions along. Service results become McpUser or McpRole records. Failed
 * results are turned into McpException messages by Failure, RoleResult or the switch in
 * DeleteRole. ToMcpAsync asks the user service for each account's role, custom role ids and
 * effective permissions, so every returned user costs one extra service call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Users;
using Microsoft.AspNetCore.Identity;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>The account and role administration an organization's API key exposes — the same rules, role ceiling, permission ceiling and organization scoping as the /users and /roles endpoints (see <see cref="IMcpCallerContext"/>).</summary>
[McpServerToolType]
public sealed class UserAdminTools
{
    /// <summary>
    /// Per-call caller context: supplies the organization id that scopes every lookup, the
    /// permission set handed to each write, the permission check, and the acting account.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    private readonly IUserAdministrationService _users;
    private readonly IRoleAdministrationService _roles;

    public UserAdminTools(IMcpCallerContext caller, IUserAdministrationService users, IRoleAdministrationService roles)
    {
        _caller = caller;
        _users = users;
        _roles = roles;
    }

    /// <summary>
    /// Read-only tool; it only checks the permission and never resolves an actor, so it runs
    /// without looking up the key's creator.
    /// </summary>
    [McpServerTool(Name = "list_roles", ReadOnly = true, OpenWorld = false),
     Description("List the roles an account can hold, with the permissions each grants: the built-in OrganizationAdmin (rank 3), Manager (2) and User (1), then the organization's custom roles (id, rank 0 — they add permissions, not rank). Use a built-in name as create_user/update_user 'role' and a custom id as 'customRoleId'/'customRoleIds'. SystemAdmin is never listed or assignable. Requires ManageUsers.")]
    public async Task<IReadOnlyList<McpRole>> ListRoles(CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        // Scoped to the caller's organization, so another organization's custom roles are never
        // returned.
        var roles = await _roles.ListRolesAsync(_caller.OrganizationId, ct);
        // Projects the service's summaries field by field; Id stays whatever the service gives,
        // which for built-in roles is null according to McpRole.
        return roles.Select(r => new McpRole(r.Id, r.Name, r.Description, r.IsBuiltIn, r.Rank, r.Permissions)).ToList();
    }

    [McpServerTool(Name = "list_users", ReadOnly = true, OpenWorld = false),
     Description("List the organization's accounts with their role, custom role ids, effective permissions and active flag - the ids update_user and set_schedule_group_member take. Active accounts only unless includeInactive is true (use it to find a deactivated account to reactivate). Ordered by first name, last name. Requires ManageUsers; no module needed.")]
    public async Task<IReadOnlyList<McpUser>> ListUsers(
        [Description("true to include deactivated accounts (default false).")] bool includeInactive = false,
        CancellationToken ct = default)
    {
        // Needs ManageUsers only; like the other reads it resolves no actor.
        _caller.RequirePermission("ManageUsers");
        var users = await _users.ListInOrganizationAsync(_caller.OrganizationId, includeInactive, ct);
        // Pre-sized to the service's count, since exactly one McpUser is added per account.
        var result = new List<McpUser>(users.Count);
        foreach (var user in users)
        {
            // Awaited one at a time: each account triggers its own GetRoleInfoAsync call, so
            // listing 40 users makes 40 sequential role lookups. Reads carry no message, hence
            // null.
            result.Add(await ToMcpAsync(user, null, ct));
        }

        return result;
    }

    [McpServerTool(Name = "get_user", ReadOnly = true, OpenWorld = false),
     Description("One account of the organization with its role, custom role ids, effective permissions and active flag (as GET /api/v1/users/{id}). Requires ManageUsers.")]
    public async Task<McpUser> GetUser(
        [Description("User id (string GUID) from list_users.")] string userId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        // The lookup is limited to the caller's organization, so an id from another organization
        // gets the same "does not exist" error as an unknown id.
        var user = await _users.FindInOrganizationAsync(_caller.OrganizationId, userId, ct)
            ?? throw new McpException("The requested user does not exist.");
        return await ToMcpAsync(user, null, ct);
    }

    [McpServerTool(Name = "create_user", ReadOnly = false, OpenWorld = false),
     Description("Create an account in the organization, as Users -> Add User in the app (the sync server creates it; it can sign in to the web app at once). Requires ManageUsers, and the API key's creator must be an OrganizationAdmin. role (OrganizationAdmin, Manager or User; default User) may be at most the creator's own; SystemAdmin is refused. Every permission the account would get (its role's plus the custom role's, see list_roles) must be held by this API key and its creator, otherwise the call is refused naming the missing permissions. password must have 8+ characters with upper, lower, digit and symbol; it is never returned — pass it to the person securely. An active account is a billed seat past the plan's included seats. Returns the account.")]
    public async Task<McpUser> CreateUser(
        [Description("Login e-mail address (max 256 characters), unique across Flex.")] string email,
        [Description("First name (max 100 characters).")] string firstName,
        [Description("Last name (max 100 characters).")] string lastName,
        [Description("Initial password: 8+ characters with an uppercase letter, a lowercase letter, a digit and a symbol.")] string password,
        [Description("OrganizationAdmin, Manager or User (default User).")] string? role = null,
        [Description("Optional custom role id from list_roles to add; the account's standard role is then User (omit role or send User).")] int? customRoleId = null,
        CancellationToken ct = default)
    {
        // The permission check runs before the actor lookup, so a key without ManageUsers is
        // refused before any account is loaded.
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);

        // A null name makes the ?. comparison false, so only names over 100 characters are refused
        // here; null or empty names are left to the service's validation.
        if (firstName?.Length > 100 || lastName?.Length > 100)
        {
            throw new McpException("firstName and lastName must be at most 100 characters.");
        }

        // Only the 128-character upper bound is enforced here; the 8+ character and
        // character-class rules are left to the service.
        if (password?.Length > 128)
        {
            throw new McpException("password must be at most 128 characters.");
        }

        // A blank or missing role becomes "User"; other names are matched case-insensitively by
        // NormalizeRole, and unknown names reach the service trimmed.
        var result = await _users.CreateUserAsync(actor, new CreateOrgUserRequest
        {
            Email = email,
            FirstName = firstName,
            LastName = lastName,
            Password = password,
            Role = NormalizeRole(role) ?? "User",
            CustomRoleId = customRoleId,
        }, _caller.Permissions, ct);

        // Failure turns the outcome into the message; the request's password is never echoed back
        // in any path.
        if (!result.Succeeded)
        {
            throw new McpException(Failure(result));
        }

        // When the service succeeds but returns no account, a record is built from the request
        // instead: null id, trimmed e-mail, active, role "User", no custom roles or permissions,
        // plus the service message. Otherwise the account is read back with its role info.
        return result.User is null
            ? new McpUser(null, email.Trim(), firstName, lastName, true, "User", Array.Empty<int>(), Array.Empty<string>(), result.Message)
            : await ToMcpAsync(result.User, result.Message, ct);
    }

    [McpServerTool(Name = "update_user", ReadOnly = false, OpenWorld = false),
     Description("Change an account: name, role, active flag (deactivate / reactivate) and custom roles. Only the arguments passed change. Requires ManageUsers; the API key's creator must be an OrganizationAdmin, may not change their own account, and may only change accounts of a strictly lesser role (an OrganizationAdmin manages Managers and Users); a new role may rank up to the creator's own (an OrganizationAdmin may promote a Manager or User to OrganizationAdmin). Whatever the change adds to the account's permissions (all of them when reactivating) must be held by this API key and its creator. Demoting or deactivating an Organization Admin is refused here - use request_admin_removal (their approval or 14 days' notice). Every rule is checked before anything changes. Account ids come from list_users (includeInactive=true for deactivated accounts) or create_user. Returns the account after the change.")]
    public async Task<McpUser> UpdateUser(
        [Description("User id (string GUID).")] string userId,
        [Description("Optional new first name (max 100 characters).")] string? firstName = null,
        [Description("Optional new last name (max 100 characters).")] string? lastName = null,
        [Description("Optional new standard role: OrganizationAdmin, Manager or User.")] string? role = null,
        [Description("Optional: false deactivates the account (it can no longer sign in), true reactivates it.")] bool? isActive = null,
        [Description("Optional: the complete set of custom role ids (from list_roles) the account should hold; [] removes all.")] IReadOnlyList<int>? customRoleIds = null,
        CancellationToken ct = default)
    {
        // Same order as create_user: permission check, then actor, then local argument checks,
        // then the service.
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);

        if (firstName?.Length > 100 || lastName?.Length > 100)
        {
            throw new McpException("firstName and lastName must be at most 100 characters.");
        }

        // A null list means "leave custom roles unchanged"; an empty list is passed on and, per
        // the tool description, removes them all. Lists over 50 ids are refused before the service
        // is called.
        if (customRoleIds is not null && customRoleIds.Count > 50)
        {
            throw new McpException("At most 50 custom roles can be assigned.");
        }

        // Every null field here, including a blank role that NormalizeRole turned into null, is
        // passed as null; per the tool description, only the arguments passed change.
        var result = await _users.UpdateUserAsync(actor, userId, new UpdateOrgUserRequest
        {
            FirstName = firstName,
            LastName = lastName,
            Role = NormalizeRole(role),
            IsActive = isActive,
            CustomRoleIds = customRoleIds,
        }, _caller.Permissions, ct);

        // A success result without an account is also treated as a failure, so the caller never
        // gets an empty record; Failure then picks the message from the outcome.
        if (!result.Succeeded || result.User is null)
        {
            throw new McpException(Failure(result));
        }

        return await ToMcpAsync(result.User, result.Message, ct);
    }

    [McpServerTool(Name = "change_user_email", ReadOnly = false, OpenWorld = false),
     Description("Change an account's login e-mail address, like the \"@\" button on the app's Users page (same rules as POST /api/v1/users/{id}/change-email). Requires ManageUsers; the API key's creator must be an OrganizationAdmin, may not change their own address (people do that on their Settings page), and may only change accounts of a strictly lesser role; this API key and its creator must hold every permission the account has (whoever controls the address can reset its password). newEmail must be a valid address no other Flex account holds. The password stays the same; every existing session of the account ends, so the person signs in again with the new address on each device; both addresses are e-mailed a notice. The account keeps its id, roles and history. Confirm the new address with the user first. Returns the account after the change.")]
    public async Task<McpUser> ChangeUserEmail(
        [Description("User id (string GUID) from list_users.")] string userId,
        [Description("The new login e-mail address (max 256 characters).")] string newEmail,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);

        // Only the 256-character cap is checked locally; address format and uniqueness are left to
        // the service.
        if (newEmail?.Length > 256)
        {
            throw new McpException("newEmail must be at most 256 characters.");
        }

        // A null address is sent as an empty string, so the service's validation rejects it
        // instead of it failing here.
        var result = await _users.ChangeEmailByIdAsync(actor, userId, newEmail ?? string.Empty, _caller.Permissions, ct);
        if (!result.Succeeded || result.User is null)
        {
            throw new McpException(Failure(result));
        }

        return await ToMcpAsync(result.User, result.Message, ct);
    }

    [McpServerTool(Name = "create_role", ReadOnly = false, OpenWorld = false),
     Description("Create a custom role, like Roles -> Create Role in the app (same rules as POST /api/v1/roles). name is required (max 50 characters), unique in the organization (case-insensitive) and not a built-in role name. permissions are FlexPermissions names (list_roles shows the names in use); every one must be held by this API key and its creator, otherwise the call is refused naming them. A custom role adds permissions, not rank. Assign it with create_user customRoleId / update_user customRoleIds. Requires ManageRoles (ManageUsers alone is not enough). Attributed to the API key's creator. Returns the role with its id.")]
    public async Task<McpRole> CreateRole(
        [Description("Role name (max 50 characters), e.g. \"Dispatcher\".")] string name,
        [Description("Optional description (max 200 characters).")] string? description = null,
        [Description("FlexPermissions names the role grants, e.g. [\"ViewJobs\", \"ManageJobs\"]. Omit for none.")] IReadOnlyList<string>? permissions = null,
        CancellationToken ct = default)
    {
        // Role writes need ManageRoles; ManageUsers is not accepted in its place.
        _caller.RequirePermission("ManageRoles");
        var actor = await _caller.RequireActorAsync(ct);

        // No local length checks here: name, description and permission names are validated by the
        // service, whose errors RoleResult joins into the message.
        var result = await _roles.CreateCustomRoleAsync(actor, new CustomRoleWriteRequest
        {
            Name = name,
            Description = description,
            Permissions = permissions,
        }, _caller.Permissions, ct);

        // RoleResult either returns the created role or throws, so a failed create never returns a
        // partial record.
        return RoleResult(result);
    }

    [McpServerTool(Name = "update_role", ReadOnly = false, OpenWorld = false),
     Description("Edit a custom role; only the arguments passed change (same rules as PATCH /api/v1/roles/{id}). permissions replaces the role's whole set and takes effect at once for every account holding it; each permission sent must be held by this API key and its creator. Built-in roles (OrganizationAdmin, Manager, User) have no id and cannot be changed. Requires ManageRoles. Attributed to the API key's creator. Returns the role after the edit.")]
    public async Task<McpRole> UpdateRole(
        [Description("Custom role id from list_roles.")] int roleId,
        [Description("Optional new name (max 50 characters, unique in the organization).")] string? name = null,
        [Description("Optional new description (max 200 characters).")] string? description = null,
        [Description("Optional: the complete set of FlexPermissions names the role should grant; [] removes all.")] IReadOnlyList<string>? permissions = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageRoles");
        var actor = await _caller.RequireActorAsync(ct);

        // Null arguments are passed through as null; per the tool description, only the arguments
        // passed change.
        var result = await _roles.UpdateCustomRoleAsync(actor, roleId, new CustomRoleWriteRequest
        {
            Name = name,
            Description = description,
            Permissions = permissions,
        }, _caller.Permissions, ct);

        return RoleResult(result);
    }

    [McpServerTool(Name = "delete_role", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Delete a custom role for good, like Roles -> Delete in the app (same rules as DELETE /api/v1/roles/{id}); there is no restore. Built-in roles have no id and cannot be deleted. While any account (active or deactivated) holds the role the call is refused saying how many; either remove it from them first (update_user with the remaining customRoleIds) or repeat with unassignUsers=true, which strips the role - and the permissions it grants - from every holder at once. Confirm with the user before deleting. Requires ManageRoles. Attributed to the API key's creator. Returns the deleted role's id and a message naming how many accounts lost it.")]
    public async Task<McpRoleDeleted> DeleteRole(
        [Description("Custom role id from list_roles.")] int roleId,
        [Description("true to remove the role from every account holding it and then delete it; false (default) refuses while any account holds it.")] bool unassignUsers = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageRoles");
        var actor = await _caller.RequireActorAsync(ct);

        // Unlike create and update, no caller permission set is passed; unassignUsers decides
        // whether holders block the delete or lose the role.
        var result = await _roles.DeleteCustomRoleAsync(actor, roleId, unassignUsers, ct);
        // Success reports how many accounts held the role. InUse keeps the service's count message
        // and adds what to do next. NotFound has a fixed text, and any other outcome gets a
        // generic retry message.
        return result.Outcome switch
        {
            CustomRoleDeleteOutcome.Success => new McpRoleDeleted(roleId, result.AssignedUserCount, result.Message),
            CustomRoleDeleteOutcome.NotFound => throw new McpException("The requested role does not exist."),
            CustomRoleDeleteOutcome.InUse => throw new McpException(result.Message + " Remove it from them first (update_user customRoleIds), or repeat with unassignUsers=true to remove it from them and delete it."),
            _ => throw new McpException("The role could not be deleted; nothing after the failing step ran. Try again."),
        };
    }

    /// <summary>
    /// Only Success with a role present counts as success. A Success outcome with no role falls through
    /// to the error messages below.
    /// </summary>
    private static McpRole RoleResult(CustomRoleWriteResult result)
    {
        if (result.Outcome == CustomRoleWriteOutcome.Success && result.Role is not null)
        {
            // Converted through the service's own summary, so the returned shape matches what
            // list_roles reports for the same role.
            var summary = RoleAdministrationService.ToSummary(result.Role);
            return new McpRole(summary.Id, summary.Name, summary.Description, summary.IsBuiltIn, summary.Rank, summary.Permissions);
        }

        // Arms are tried in order: NotFound has a fixed text, DuplicateName prefers the service
        // message. Otherwise field errors are joined, e.g. errors (Name, "required") and ("", "too
        // many") give "Name: required; too many". With no errors the service message or a default
        // is used.
        var message = result.Outcome switch
        {
            CustomRoleWriteOutcome.NotFound => "The requested role does not exist.",
            CustomRoleWriteOutcome.DuplicateName => result.Message ?? "A role with this name already exists.",
            _ when result.Errors.Count > 0 => string.Join("; ", result.Errors.Select(e => string.IsNullOrEmpty(e.Property) ? e.Message : $"{e.Property}: {e.Message}")),
            _ => result.Message ?? "The role is not valid.",
        };

        throw new McpException(message);
    }

    /// <summary>Maps a user-supplied role name onto its canonical casing so the service recognises it (e.g. "manager" → "Manager"); blank names give null, unknown names pass through trimmed and are rejected by the service.</summary>
    private static string? NormalizeRole(string? role)
    {
        // Null, empty or whitespace gives null; create_user turns that into "User", while
        // update_user treats it as no role change.
        if (string.IsNullOrWhiteSpace(role))
        {
            return null;
        }

        var trimmed = role.Trim();
        // Matching uses ordinal case-insensitive comparison, so the result does not depend on
        // culture; the first entry of FlexRoles.AllRoles that matches wins.
        return FlexRoles.AllRoles.FirstOrDefault(r => string.Equals(r, trimmed, StringComparison.OrdinalIgnoreCase)) ?? trimmed;
    }

    /// <summary>
    /// A ValidationFailed result without a field falls to the last arm and shows the bare message. Unavailable
    /// failures say nothing changed, so a retry is safe to suggest.
    /// </summary>
    private static string Failure(UserAdminResult result) => result.Outcome switch
    {
        UserAdminOutcome.NotFound => "The requested user does not exist.",
        UserAdminOutcome.ValidationFailed when result.Field is not null => $"{result.Field}: {result.Message}",
        UserAdminOutcome.RemoteUnavailable => $"{result.Message} Nothing was changed; try again later.",
        _ => result.Message ?? "The operation could not be completed.",
    };

    /// <summary>
    /// Shared by every user-returning tool; the message slot carries the service's success message
    /// through to the caller.
    /// </summary>
    private async Task<McpUser> ToMcpAsync(ApplicationUser user, string? message, CancellationToken ct)
    {
        // Role, custom role ids and effective permissions come from the service rather than from
        // the user object, so they reflect the account's stored role assignments.
        var info = await _users.GetRoleInfoAsync(user, ct);
        // Email is null-forgiven: accounts read back through the service are taken to have an
        // address.
        return new McpUser(user.Id, user.Email!, user.FirstName, user.LastName, user.IsActive, info.Role, info.CustomRoleIds, info.Permissions, message);
    }
}

/// <summary>A role an account can hold: Id is null for the built-in roles, the custom role's id otherwise.</summary>
public sealed record McpRole(int? Id, string Name, string Description, bool IsBuiltIn, int Rank, IReadOnlyList<string> Permissions);
