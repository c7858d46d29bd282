using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Server-backed user administration. The server owns users, their roles and
/// their active state: every change is sent there over the admin channel
/// (<see cref="IOrgAdminApiClient"/>) first, and then mirrored into this
/// device's local database so the local UI reflects it at once.
///
/// Email is the identity on the wire; the local id is never sent.
///
/// Guardrails checked here for an early answer: only an OrganizationAdmin may
/// operate; a user may only manage someone of a lesser role than their own;
/// admin removals go through <see cref="AdminRemovalGuard"/>; and an API key's
/// bearer cannot grant permissions the key does not hold.
/// </summary>
public sealed class UserAdministrationService : IUserAdministrationService
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _users;
    private readonly IRoleAdministrationService _roles;
    private readonly IOrgAdminApiClient _server;
    private readonly ILogger<UserAdministrationService> _logger;

    private static readonly string[] StandardRoles =
    [
        FlexRoles.SystemAdmin, FlexRoles.OrganizationAdmin, FlexRoles.Manager, FlexRoles.User,
    ];

    public UserAdministrationService(
        ApplicationDbContext db,
        UserManager<ApplicationUser> users,
        IRoleAdministrationService roles,
        IOrgAdminApiClient server,
        ILogger<UserAdministrationService> logger)
    {
        _db = db;
        _users = users;
        _roles = roles;
        _server = server;
        _logger = logger;
    }

    // ---- fixed messages ----

    public const string NotConnectedMessage = "This device is not connected to the remote server.";
    public const string UnreachableMessage = "Unable to reach the remote server.";
    public const int NameMaxLength = 100;

    public const string AdminSessionMissingMessage = "User administration needs an online sign-in on this device. Sign out of Flex and sign in again while connected to the internet, then retry.";
    public const string AdminSessionExpiredMessage = "Your admin session on this device has expired. Sign out of Flex and sign in again while connected to the internet, then retry.";

    /// <summary>
    /// The fallback order is session message, then the server's text, then the bare status code.
    /// </summary>
    public string DescribeFailure(OrgAdminApiResponse response) => response.Status switch
    {
        OrgAdminApiStatus.NotConnected => NotConnectedMessage,
        OrgAdminApiStatus.Unreachable => UnreachableMessage,
        _ => UserSessionMessage(response)
             ?? response.ServerError ?? $"The server returned an error ({response.StatusCode}).",
    };

    /// <summary>
    /// The refusals that point at this device's admin session rather than at the
    /// request; <c>null</c> for every other failure.
    ///
    /// A <c>user_session_mismatch</c> is deliberately not here: telling that
    /// operator to sign back in would invite signing one account out to act as
    /// another.
    /// </summary>
    public static string? UserSessionMessage(OrgAdminApiResponse response)
    {
        if (!response.IsUserSessionRefusal) return null;
        // A mismatch returns null so the caller falls back to the server's own error text.
        if (response.ErrorCode == "user_session_mismatch") return null;
        // If a user token was sent and still refused, the session expired; otherwise there was
        // none to send.
        return response.SentUserToken ? AdminSessionExpiredMessage : AdminSessionMissingMessage;
    }

    /// <summary>Found only if it belongs to the caller's own organization.</summary>
    public async Task<ApplicationUser?> FindInOrganizationAsync(int organizationId, string userId, CancellationToken ct = default)
    {
        // A blank id returns null without a lookup.
        if (string.IsNullOrWhiteSpace(userId)) return null;
        var user = await _users.FindByIdAsync(userId);
        // Same org only: the page may be stale (the user moved or was removed).
        return user != null && user.OrganizationId == organizationId ? user : null;
    }

    public async Task<IReadOnlyList<ApplicationUser>> ListInOrganizationAsync(int organizationId, bool includeInactive, CancellationToken ct = default)
    {
        var query = _db.Users.AsNoTracking().Where(u => u.OrganizationId == organizationId);
        if (!includeInactive) query = query.Where(u => u.IsActive);

        // Id breaks ties between identical names so the order is stable across calls.
        return await query.OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ThenBy(u => u.Id).ToListAsync(ct);
    }

    public async Task<UserRoleInfo> GetRoleInfoAsync(ApplicationUser user, CancellationToken ct = default)
    {
        var roles = await _users.GetRolesAsync(user);
        // The highest-ranked standard role the account holds; null when it holds none.
        var standard = roles
            .Where(r => StandardRoles.Contains(r))
            .OrderByDescending(r => FlexRoles.StandardRank(r))
            .FirstOrDefault();
        // Names that are not custom roles yield null and are dropped by OfType<int>.
        var custom = roles.Select(RoleAdministrationService.CustomRoleIdOf).OfType<int>().OrderBy(id => id).ToList();
        var effective = await _roles.PermissionsForRolesAsync(roles, user.OrganizationId, ct);
        // Filtering the catalogue keeps permissions in catalogue order and drops any name the
        // catalogue does not list.
        var permissions = FlexPermissions.All.Select(p => p.Name).Where(effective.Contains).ToList();
        return new UserRoleInfo(standard, custom, permissions);
    }

    // ---- create / set-active / set-role: server-primary ----

    public async Task<UserAdminResult> CreateUserAsync(ApplicationUser actor, CreateOrgUserRequest request, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default)
    {
        var email = request.Email?.Trim();
        if (string.IsNullOrEmpty(email) || !new EmailAddressAttribute().IsValid(email) || email.Length > 256)
            return Invalid("email", "A valid email address is required.");

        if (string.IsNullOrWhiteSpace(request.FirstName)) return Invalid("firstName", "The First Name field is required.");
        if (string.IsNullOrWhiteSpace(request.LastName)) return Invalid("lastName", "The Last Name field is required.");

        var passwordIssue = PasswordPolicy.Validate(request.Password);
        if (passwordIssue != null) return Invalid("password", passwordIssue);

        // A missing or empty role means User.
        var role = string.IsNullOrEmpty(request.Role) ? FlexRoles.User : request.Role!;
        // Checked before IsAssignable so SystemAdmin is answered as forbidden, not as an invalid
        // role.
        if (role == FlexRoles.SystemAdmin) return Forbidden("The SystemAdmin role cannot be assigned here.");
        if (!UserAdminRules.IsAssignable(role)) return Invalid("role", UserAdminRules.InvalidRoleMessage(role));

        CustomRole? customRole = null;
        // Resolved before the server call so a bad id never leaves a server account behind.
        if (request.CustomRoleId is { } customRoleId)
        {
            // Before creating ANYTHING: a bad custom role must not leave a full
            // account behind.
            customRole = await _db.CustomRoles.AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == customRoleId && r.OrganizationId == actor.OrganizationId, ct);
            if (customRole == null)
                return Invalid("customRoleId", "No custom role with this id exists in your organization.");
            // Role was already defaulted to User when omitted, so only an explicit non-User role
            // fails here.
            if (role != FlexRoles.User)
                return Invalid("role", "An account with a custom role gets the User role on the server; omit role or send User.");
        }

        // A custom-role account is a User on the server, so the rank check runs
        // on User for it.
        var remoteRole = customRole != null ? FlexRoles.User : role;
        var actorRank = FlexRoles.StandardRank(await _users.GetRolesAsync(actor));

        // Checked before the role ceiling so a non-admin gets the access message rather than a
        // role-grant refusal.
        if (actorRank < 3) return Forbidden("Unauthorized: OrganizationAdmin access required");
        if (!UserAdminRules.CanCreateWithRole(actorRank, remoteRole))
            return Forbidden("You cannot grant a role above your own.");

        // The API key's bearer is bounded by ITS key's permissions: the acting
        // user's role alone says nothing about the key.
        if (keyPermissions != null)
        {
            // What the new account would hold is the default permissions of the server-side role
            // plus those of any custom role. The key must hold all of them.
            var granting = new HashSet<string>(FlexRoles.DefaultPermissions[remoteRole], StringComparer.Ordinal);
            if (customRole != null) granting.UnionWith(customRole.Permissions);
            var refusal = await BeyondLimitAsync(actor, granting, keyPermissions, ct);
            if (refusal != null) return refusal;
        }

        var orgSyncId = await _db.Organizations.Where(o => o.Id == actor.OrganizationId)
            .Select(o => o.SyncId).FirstOrDefaultAsync(ct);

        var response = await _server.SendAsync(HttpMethod.Post, "org/create-user", actor.Email!,
            new { email, firstName = request.FirstName, lastName = request.LastName, password = request.Password, role = remoteRole, organizationSyncId = orgSyncId },
            ct);

        if (!response.Ok)
        {
            // Only a server rejection is logged here; connection failures carry their own message.
            if (response.Status == OrgAdminApiStatus.Rejected)
                _logger.LogError("Remote user creation failed: {StatusCode} - {Content}", response.StatusCode, response.Json);

            return response.Status switch
            {
                OrgAdminApiStatus.NotConnected => Fail(UserAdminOutcome.RemoteUnavailable, "Cannot create user: device is not connected to the remote server."),
                OrgAdminApiStatus.Unreachable => Fail(UserAdminOutcome.RemoteUnavailable, "Unable to connect to the server to create the user."),
                _ => FromRejection(response, UserSessionMessage(response)
                                              ?? response.ServerError ?? "Failed to create user on server."),
            };
        }

        // The sync id the server holds for the account.
        var serverSyncId = ReadGuid(response.Json, "userSyncId");

        // If this device already holds the same account (same sync id), reuse it.
        var existing = await _users.FindByEmailAsync(email);
        // The existing local account is reused only when the server returned a readable sync id
        // that matches it. With no id, the local create below runs and may fail on the duplicate
        // address.
        if (existing != null && serverSyncId != null && existing.SyncId == serverSyncId)
        {
            // For a reused account, only custom-role membership is ensured; its standard roles are
            // left as they are.
            if (customRole != null) await EnsureInRoleAsync(existing, RoleAdministrationService.IdentityRoleName(customRole.Id));
            LogCreated(actor, email, customRole, role);
            return UserAdminResult.Ok("User " + email + " created successfully.", existing);
        }

        var user = new ApplicationUser
        {
            UserName = email,          // convention: Username = Email
            Email = email,
            FirstName = request.FirstName,
            LastName = request.LastName,
            OrganizationId = actor.OrganizationId,
            IsActive = true,
        };
        if (serverSyncId is { } serverId) user.SyncId = serverId;

        // The server already holds the account, so a local failure is not rolled back. It is
        // reported as success with RemoteOnly set and no user.
        var localResult = await _users.CreateAsync(user, request.Password);
        if (!localResult.Succeeded)
        {
            _logger.LogWarning("User {Email} created on remote but local creation failed: {Errors}", email,
                string.Join(", ", localResult.Errors.Select(e => e.Description)));
            return new UserAdminResult { Outcome = UserAdminOutcome.Success, User = null, RemoteOnly = true, Message = $"User {email} created on server. They will appear locally after the next sync." };
        }

        await _users.AddClaimAsync(user, new System.Security.Claims.Claim("OrganizationId", user.OrganizationId.ToString()));
        // A custom-role account gets only its custom identity role locally. The User role it holds
        // on the server is not added here.
        await _users.AddToRoleAsync(user, customRole != null ? RoleAdministrationService.IdentityRoleName(customRole.Id) : role);

        LogCreated(actor, email, customRole, role);

        return UserAdminResult.Ok("User " + email + " created successfully.", user);
    }

    private void LogCreated(ApplicationUser actor, string email, CustomRole? customRole, string role)
    {
        _logger.LogInformation("OrgAdmin {Admin} created user {Email} with role {Role}",
            actor.Email, email, customRole != null ? customRole.Name + " (Custom)" : role);
    }

    public async Task<UserAdminResult> SetActiveAsync(ApplicationUser actor, string email, bool active, CancellationToken ct = default)
    {
        var refusal = await RemovalRefusalAsync(actor, email, active, newRole: null);
        if (refusal != null) return refusal;

        var response = await _server.SendAsync(HttpMethod.Post, "org/manage-user", actor.Email!, new { email, action = "set-active", active }, ct);
        if (!response.Ok) return FromRemoteFailure(response);

        var localUser = await LocalUserMirror.SetActiveAsync(_users, email, active);
        return UserAdminResult.Ok(email + " " + (active ? "activated" : "deactivated") + ".", localUser);
    }

    public async Task<UserAdminResult> SetRoleAsync(ApplicationUser actor, string email, string role, CancellationToken ct = default)
    {
        var refusal = await RemovalRefusalAsync(actor, email, newActive: null, newRole: role);
        if (refusal != null) return refusal;

        var response = await _server.SendAsync(HttpMethod.Post, "org/manage-user", actor.Email!, new { email, action = "set-role", role }, ct);
        if (!response.Ok) return FromRemoteFailure(response);

        var localUser = await LocalUserMirror.SetStandardRoleAsync(_users, email, role);
        return UserAdminResult.Ok(email + " is now " + role + ". Their other devices pick this up at their next sign-in.", localUser);
    }

    /// <summary>
    /// Changes the email an account is identified by (its login). Admin-only,
    /// decided by the server; both addresses are notified by the server.
    ///
    /// Self-change is refused: an admin's own email moves on the Settings page.
    /// </summary>
    public async Task<UserAdminResult> ChangeEmailAsync(ApplicationUser actor, string email, string newEmail, CancellationToken ct = default)
    {
        var current = email?.Trim();
        if (string.IsNullOrEmpty(current)) return Invalid(nameof(email), "The account to change is required.");

        // Format, for an early answer.
        var refusal = UserEmailRules.Refusal(current, newEmail);
        if (refusal != null) return Invalid(nameof(newEmail), refusal);
        var normalized = UserEmailRules.Normalize(newEmail);

        // Compared case-insensitively and checked after the format check, so a malformed address
        // is reported first even for one's own account.
        if (string.Equals(current, actor.Email, StringComparison.OrdinalIgnoreCase))
            return Forbidden("Change your own email on your Settings page.");

        var response = await _server.SendAsync(HttpMethod.Post, "org/manage-user", actor.Email!,
            new { email = current, action = "change-email", newEmail = normalized }, ct);
        // Checked before the generic mapping so a taken address gets its own Conflict outcome tied
        // to newEmail, which ChangeEmailByIdAsync relies on.
        if (!response.Ok && response.ErrorCode == "email_taken")
            return Fail(UserAdminOutcome.Conflict, "Another Flex account already uses that email.", nameof(newEmail));
        if (!response.Ok) return FromRemoteFailure(response);

        // Mirror at once over the OLD address — the account's identity on this
        // device: a failed mirror is NOT a failed change (the server decided).
        var localUser = await LocalUserMirror.SetEmailAsync(_users, current, normalized);

        _logger.LogWarning("{Admin} changed the email of {Old} to {New}", actor.Email, current, normalized);

        // A null mirror while the old address is still found locally means the local copy did not
        // follow. The server change stands, so this is still reported as success with no user.
        if (localUser is null && await _users.FindByEmailAsync(current) != null)
        {
            _logger.LogWarning("Email change {Old} -> {New}: the server changed it but this host's copy could not follow yet",
                current, normalized);
            return UserAdminResult.Ok(
                current + " is now " + normalized + " on the server (we emailed both addresses). This device still shows the old address until its next sync.", null);
        }

        return UserAdminResult.Ok(
            current + " is now " + normalized + ". They sign in with the new address from now on (same password), and we emailed both addresses.",
            localUser);
    }

    /// <summary>
    /// An email change targeted by account id within the caller's organization,
    /// with the rank and API key checks applied first.
    /// </summary>
    public async Task<UserAdminResult> ChangeEmailByIdAsync(ApplicationUser actor, string userId, string newEmail, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default)
    {
        var target = await FindInOrganizationAsync(actor.OrganizationId, userId, ct);
        if (target is null || string.IsNullOrEmpty(target.Email))
            return Fail(UserAdminOutcome.NotFound, "The requested user does not exist.");

        var actorRoles = await _users.GetRolesAsync(actor);
        var actorRank = FlexRoles.StandardRank(actorRoles);
        if (actorRank < 3)
            return Forbidden("Unauthorized: OrganizationAdmin access required");

        var isSelf = target.Id == actor.Id;
        var targetRoles = await _users.GetRolesAsync(target);
        // Targeting oneself is refused here too; the message points the admin to Settings.
        if (!UserAdminRules.CanManage(actorRank, FlexRoles.StandardRank(targetRoles), isSelf))
            return Forbidden(isSelf
                ? "Change your own email on your Settings page."
                : "You can only manage users with a lesser role than your own");

        // The key must hold every permission the target account holds.
        var effective = await _roles.PermissionsForRolesAsync(targetRoles, actor.OrganizationId, ct);
        // The key must cover everything the account already holds, not just what this change adds.
        var refusal = await BeyondLimitAsync(actor, effective, keyPermissions, ct);
        if (refusal != null) return Forbidden("This API key cannot change the email of an account holding permissions the key does not hold. " + refusal.Message);

        var result = await ChangeEmailAsync(actor, target.Email!, newEmail, ct);
        // A taken address is reported on this path as a validation error on newEmail rather than
        // as a conflict; every other failure passes through unchanged.
        if (!result.Succeeded)
            return result.Outcome == UserAdminOutcome.Conflict && result.Field == nameof(newEmail)
                ? Invalid(nameof(newEmail), "Another Flex account already uses that email.")
                : result;

        // Reload a tracked copy so the lookup below returns the new email instead of the values
        // loaded before the change.
        if (_db.Entry(target).State != EntityState.Detached) await _db.Entry(target).ReloadAsync(ct);
        var message = result.Message ?? "Email changed.";
        return UserAdminResult.Ok(message, await FindInOrganizationAsync(actor.OrganizationId, target.Id, ct) ?? result.User);
    }

    /// <summary>
    /// The admin-removal refusal for an email-targeted change, from
    /// <see cref="AdminRemovalGuard"/>. <c>null</c> when the account is not held
    /// here (the server gives its verdict) or the change is allowed.
    /// </summary>
    private async Task<UserAdminResult?> RemovalRefusalAsync(ApplicationUser actor, string? email, bool? newActive, string? newRole)
    {
        var target = string.IsNullOrWhiteSpace(email) ? null : await _users.FindByEmailAsync(email);
        // With no local copy there is nothing to check here; the server's refusal, if any, comes
        // back as a rejection.
        if (target is null) return null; // not here: let the server give its verdict

        var reason = await AdminRemovalGuard.DirectChangeRefusalAsync(_users, actor, target, newActive, newRole, false);
        return reason is null ? null : Forbidden(reason);
    }

    /// <summary>
    /// Profile, role, active state and custom roles of one account, each sent to
    /// the server and applied to this device's mirror. Role moves first.
    /// </summary>
    public async Task<UserAdminResult> UpdateUserAsync(
        ApplicationUser actor, string userId, UpdateOrgUserRequest request,
        IReadOnlyCollection<string>? keyPermissions, CancellationToken ct = default)
    {
        // Only within the caller's own organization: the target may be gone or moved.
        var target = await FindInOrganizationAsync(actor.OrganizationId, userId, ct);

        if (target is null || string.IsNullOrEmpty(target.Email))
            return Fail(UserAdminOutcome.NotFound, "The requested user does not exist.");

        if (request.FirstName != null && (string.IsNullOrWhiteSpace(request.FirstName) || request.FirstName.Length > NameMaxLength))
            return Invalid("firstName", $"First name must be 1..{NameMaxLength} characters.");
        if (request.LastName != null && (string.IsNullOrWhiteSpace(request.LastName) || request.LastName.Length > NameMaxLength))
            return Invalid("lastName", $"Last name must be 1..{NameMaxLength} characters.");

        if (request.Role == FlexRoles.SystemAdmin) return Forbidden("The SystemAdmin role cannot be assigned here.");
        if (request.Role != null && !UserAdminRules.IsAssignable(request.Role))
            return Invalid("role", UserAdminRules.InvalidRoleMessage(request.Role));

        var actorRoles = await _users.GetRolesAsync(actor);
        var actorRank = FlexRoles.StandardRank(actorRoles);
        if (actorRank < 3)
            return Forbidden("Unauthorized: OrganizationAdmin access required");

        var finding = await AdminRemovalGuard.DirectChangeRefusalAsync(_users, actor, target, request.IsActive, request.Role, false);
        if (finding != null) return Forbidden(finding);

        var currentRoles = await _users.GetRolesAsync(target);
        // Equal or higher is refused, and so is managing oneself here.
        if (!UserAdminRules.CanManage(actorRank, FlexRoles.StandardRank(currentRoles), target.Id == actor.Id))
            return Forbidden(target.Id == actor.Id ? "You cannot manage your own account here" : "You can only manage users with a lesser role than your own");
        if (request.Role != null && !UserAdminRules.CanSetRole(actorRank, request.Role))
            return Forbidden("You cannot grant a role above your own.");

        var currentCustom = currentRoles.Select(RoleAdministrationService.CustomRoleIdOf).OfType<int>().ToHashSet();
        List<int>? newCustom = null;

        if (request.CustomRoleIds != null)
        {
            // Duplicates are removed so each role is added once. Example: [5, 5, 7] becomes [5,
            // 7].
            newCustom = request.CustomRoleIds.Distinct().ToList();
            var existing = await _db.CustomRoles.AsNoTracking()
                .Where(r => newCustom.Contains(r.Id) && r.OrganizationId == actor.OrganizationId)
                .Select(r => r.Id)
                .ToListAsync(ct);
            // Ids belonging to another organization count as unknown, so they are refused with the
            // same message as ids that do not exist.
            var unknown = newCustom.Except(existing).ToList();
            if (unknown.Count > 0)
                return Invalid("customRoleIds",
                    "No custom role with id " + string.Join(", ", unknown) + " exists in your organization.");
        }

        // The account's permissions, before and after the change.
        var rolesAfter = (request.Role != null ? new[] { request.Role } : currentRoles.Where(r => StandardRoles.Contains(r)).ToArray())
            .Concat((newCustom ?? currentCustom.ToList()).Select(RoleAdministrationService.IdentityRoleName));
        var permissionsAfter = await _roles.PermissionsForRolesAsync(rolesAfter, actor.OrganizationId, ct);
        // An inactive account counts as holding no permissions, so reactivating one puts every
        // permission it would hold through the API key check below, not just the ones a role
        // change adds.
        var permissionsBefore = target.IsActive
            ? await _roles.PermissionsForRolesAsync(currentRoles, actor.OrganizationId, ct)
            : new HashSet<string>();

        // Only permissions this change adds are gated.
        if (request.IsActive ?? target.IsActive)
        {
            var cap = await BeyondLimitAsync(actor, permissionsAfter.Where(p => !permissionsBefore.Contains(p)), keyPermissions, ct);
            if (cap != null) return cap;
        }

        // Captured before any change; every server call in this update targets the account by this
        // address.
        var email = target.Email; // never re-key a user's identity in place
        var messages = new List<string>();

        // ---- ROLE: first ----
        // Only the account's standard role is compared; custom roles are handled below.
        var currentStandard = currentRoles.Where(r => StandardRoles.Contains(r)).ToList();
        // The role is sent unless the account holds exactly one standard role and it already
        // equals the request; an account with none or with several standard roles is always sent
        // the request.
        if (request.Role != null && (currentStandard.Count != 1 || currentStandard[0] != request.Role))
        {
            // Role moves first. If it fails, nothing has been applied yet, so the failure is
            // returned as is; later failures go through Partial to list what already took effect.
            var r = await SetRoleAsync(actor, email, request.Role, ct);
            if (!r.Succeeded) return r;
            messages.Add($"Role set to {request.Role}.");
        }

        if (request.IsActive is { } isActive && isActive != target.IsActive)
        {
            var r = await SetActiveAsync(actor, email, isActive, ct);
            if (!r.Succeeded) return Partial(r, messages);
            messages.Add(isActive ? "Reactivated." : "Deactivated.");
        }

        // Re-read because the role and active mirrors above may have changed the stored account;
        // falls back to the copy loaded earlier if the lookup finds nothing.
        var local = await _users.FindByIdAsync(target.Id) ?? target; // re-read after the changes above
        if (request.FirstName != null || request.LastName != null)
        {
            if (request.FirstName != null) local.FirstName = request.FirstName;
            if (request.LastName != null) local.LastName = request.LastName;
            var r = await _users.UpdateAsync(local);
            if (!r.Succeeded) return Partial(Fail(UserAdminOutcome.ValidationFailed, string.Join(" ", r.Errors.Select(e => e.Description))), messages);
            messages.Add("Name updated.");
        }

        // ---- MEMBERSHIP IN CUSTOM ROLES ----
        // Untouched when the caller did not speak of custom roles.
        if (newCustom != null)
        {
            // Removals run before additions. An id in both sets is left untouched.
            foreach (var id in currentCustom.Except(newCustom))
                await _users.RemoveFromRoleAsync(local, RoleAdministrationService.IdentityRoleName(id));
            foreach (var id in newCustom.Except(currentCustom))
                await EnsureInRoleAsync(local, RoleAdministrationService.IdentityRoleName(id));

            // Reported only when the membership set actually changed, so resending the same list
            // says nothing.
            if (!currentCustom.SetEquals(newCustom)) messages.Add("Custom roles updated.");
        }

        _logger.LogInformation("{Admin} updated user {Email}: {Changes}", actor.Email, email, messages.Count == 0 ? "no change" : string.Join(" ", messages));
        return UserAdminResult.Ok(messages.Count == 0 ? "No changes." : string.Join(" ", messages), local);
    }

    /// <summary>
    /// An API key is bounded by its key's permissions: it must hold every
    /// permission the change would grant. An admin principal (no key) carries no
    /// such ceiling here.
    /// </summary>
    private async Task<UserAdminResult?> BeyondLimitAsync(ApplicationUser actor, IEnumerable<string> granted, IReadOnlyCollection<string>? keyPermissions, CancellationToken ct)
    {
        // No key means no ceiling: an admin principal is limited only by the rank checks.
        if (keyPermissions == null) return null;

        var missed = await _roles.FirstUngrantedAsync(granted, keyPermissions, ct);
        return missed is null
            ? null
            : Forbidden($"This API key cannot use '{missed}': it is not among the permissions the key holds.");
    }

    private async Task EnsureInRoleAsync(ApplicationUser user, string roleName)
    {
        if (!await _users.IsInRoleAsync(user, roleName)) await _users.AddToRoleAsync(user, roleName);
    }

    private UserAdminResult FromRemoteFailure(OrgAdminApiResponse response)
    {
        var message = DescribeFailure(response);
        // Only a rejection is classified by its status code; not connected, unreachable and any
        // other status become RemoteUnavailable.
        return response.Status switch
        {
            OrgAdminApiStatus.Rejected => FromRejection(response, message),
            _ => Fail(UserAdminOutcome.RemoteUnavailable, message),
        };
    }

    /// <summary>
    /// The server's rejection classified by its status — 400 validation,
    /// 401/403 refused, 404 missing, 409 conflict — with the given message.
    /// </summary>
    private static UserAdminResult FromRejection(OrgAdminApiResponse response, string message) => response.StatusCode switch
    {
        400 => Fail(UserAdminOutcome.ValidationFailed, message),
        401 or 403 => Fail(UserAdminOutcome.Forbidden, message),
        404 => Fail(UserAdminOutcome.NotFound, message),
        409 => Fail(UserAdminOutcome.Conflict, message),
        _ => Fail(UserAdminOutcome.RemoteFailed, message),
    };

    /// <summary>
    /// With nothing applied yet, the failure is returned unchanged; otherwise the steps already
    /// taken are appended so the caller knows the change was partial.
    /// </summary>
    private static UserAdminResult Partial(UserAdminResult failure, List<string> applied)
        => applied.Count == 0
            ? failure
            : Fail(failure.Outcome, failure.Message + " (Already applied: " + string.Join(" ", applied) + ")", failure.Field);

    /// <summary>A GUID member by name, case-insensitively; null when absent or not a GUID.</summary>
    private static Guid? ReadGuid(string? json, string property)
    {
        // Null or empty text reads as no id.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            foreach (var el in document.RootElement.EnumerateObject())
            {
                // Only the first member whose name matches is considered. If it is not a GUID
                // string, the search stops and returns null.
                if (!string.Equals(el.Name, property, StringComparison.OrdinalIgnoreCase)) continue;
                if (el.Value.ValueKind == JsonValueKind.String && Guid.TryParse(el.Value.GetString(), out var g)) return g;
                break;
            }
        }
        catch (JsonException) { }
        return null;
    }

    private static UserAdminResult Fail(UserAdminOutcome outcome, string message, string? field = null) => UserAdminResult.Fail(outcome, message, field);
    private static UserAdminResult Invalid(string field, string message) => Fail(UserAdminOutcome.ValidationFailed, message, field);
    private static UserAdminResult Forbidden(string message) => Fail(UserAdminOutcome.Forbidden, message);
}
