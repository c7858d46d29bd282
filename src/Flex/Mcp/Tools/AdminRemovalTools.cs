/*
 * Wraps the admin-removal service as five MCP tools: a listing, a request to remove an admin, and
 * approve, contest and cancel actions on an existing request. Every tool checks the ManageUsers
 * permission, then resolves the API key's creator as the acting user, and the service calls get
 * that user rather than an organization id. The approve, contest and cancel tools first confirm,
 * through the listing with closed requests included, that the request id belongs to the actor's
 * organization, and only then call the service. Service results pass through ToOutcome and
 * Failure, which turn an unsuccessful result into an McpException with a readable message and a
 * successful one into an McpAdminRemovalRequest.
 */
using System.ComponentModel;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Users;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Organization Admin removal - the gated, reversible way to demote (to Manager/User) or deactivate an
/// Organization Admin. <c>update_user</c> refuses such a change. The target is notified and can
/// approve (applies at once) or contest within a 14-day notice period; otherwise the request is
/// applied after the notice. When the target is the key's creator it steps them down at once.
/// </summary>
[McpServerToolType]
public sealed class AdminRemovalTools
{
    private readonly IMcpCallerContext _caller;
    private readonly IAdminRemovalService _removals;
    private readonly IUserAdministrationService _users;

    public AdminRemovalTools(IMcpCallerContext caller, IAdminRemovalService removals, IUserAdministrationService users)
    {
        _caller = caller;
        _removals = removals;
        _users = users;
    }

    [McpServerTool(Name = "list_admin_removal_requests", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's Organization Admin removal requests, pending first: who asked, "
        + "which admin, demote-to-role or deactivate, status (Pending/Approved/Contested/Cancelled/Applied), "
        + "effectiveUtc (end of the 14-day notice period) and daysRemaining. Closed requests only with "
        + "includeClosed. Requires ManageUsers.")]
    public async Task<IReadOnlyList<McpAdminRemovalRequest>> ListAdminRemovalRequests(
        [Description("true to include approved, contested, cancelled and applied requests (default false).")] bool includeClosed = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);
        // The service reports failure in its result rather than by throwing, so a failed listing
        // is turned into an McpException here, with no field name.
        var listed = await _removals.ListOwnOrganizationAsync(actor, includeClosed, ct);
        if (!listed.Succeeded) throw new McpException(Failure(listed.Outcome, listed.Message, null));

        // One timestamp is shared by every row, so all daysRemaining values in one response are
        // counted from the same instant.
        var now = DateTime.UtcNow;
        return listed.Requests.Select(r => ToMcp(r, now)).ToList();
    }

    [McpServerTool(Name = "request_admin_removal", ReadOnly = false, OpenWorld = false)]
    [Description("Ask to demote (to Manager or User) or deactivate an Organization Admin. update_user "
        + "refuses that change for an Organization Admin; this is the way. The API key's creator must be "
        + "an active Organization Admin of the same organization (System Admins change roles directly). "
        + "The target is notified and can approve it (applies at once) or contest it within 14 days; "
        + "otherwise it is applied after the 14-day notice period. When userId is the key's creator it "
        + "steps them down at once. Refused when the account is not an Organization Admin, already has "
        + "a pending request, or is the organization's last active Organization Admin. Returns the "
        + "request (and whether it was applied).")]
    public async Task<McpAdminRemovalOutcome> RequestAdminRemoval(
        [Description("User id (string GUID) of the Organization Admin, from list_users.")] string userId,
        [Description("\"demote\" or \"deactivate\".")]
        string action,
        [Description("For demote: \"Manager\" or \"User\".")]
        string? newRole = null,
        [Description("Optional note shown to the admin being removed (max 500 characters).")]
        string? reason = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);
        // The reason length is checked before the action is parsed, so an overlong reason is
        // refused even when the action is also invalid; a null reason passes.
        if (reason is { Length: > 500 })
            throw new McpException(AdminRemovalRules.ReasonTooLongMessage);

        // Matching is trimmed and case-insensitive, so " Demote " selects Demote; a null action
        // becomes null through ?. and falls to the default arm with the same message as an unknown
        // word.
        var kind = action?.Trim().ToLowerInvariant() switch
        {
            "demote" => AdminRemovalAction.Demote,
            "deactivate" => AdminRemovalAction.Deactivate,
            _ => throw new McpException("action must be \"demote\" or \"deactivate\".")
        };
        // Normalise the demotion role to the role's canonical name ("manager" -> "Manager").
        var role = AdminRemovalRules.DemotionRoles.FirstOrDefault(
                       r => string.Equals(r, newRole?.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? newRole;

        // Resolve the userId within this organization and hand the account's email to the service.
        var target = await _users.FindInOrganizationAsync(_caller.OrganizationId, userId, ct)
            ?? throw new McpException("The requested user does not exist.");
        // An account that is found but has a null or empty email is reported as not existing,
        // because the service is addressed by email rather than by user id.
        if (string.IsNullOrEmpty(target.Email)) throw new McpException("The requested user does not exist.");

        // The role is the canonical demotion role name when one matches, otherwise the caller's
        // text as given, such as "Owner" or null; it is passed on even for deactivate.
        return ToOutcome(await _removals.RequestAsync(actor, target.Email, kind, role, reason, ct));
    }

    [McpServerTool(Name = "approve_admin_removal", ReadOnly = false, OpenWorld = false)]
    [Description("As the Organization Admin named in a pending removal request (the API key's creator "
        + "must be them): agree to it - the demotion / deactivation of your own account is made now. "
        + "Refused once the request is closed, or when you are the organization's last active "
        + "Organization Admin. Requires ManageUsers.")]
    public async Task<McpAdminRemovalOutcome> ApproveAdminRemoval(
        [Description("Removal request id from list_admin_removal_requests.")] int requestId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);
        // The organization check comes before the service call, so a request from another
        // organization gets the same not-found as an unknown id.
        await RequireOwnOrganizationRequestAsync(actor, requestId, ct);

        return ToOutcome(await _removals.ApproveAsync(actor, requestId, ct));
    }

    [McpServerTool(Name = "contest_admin_removal", ReadOnly = false, OpenWorld = false)]
    [Description("As the Organization Admin named in a pending removal request (the API key's creator "
        + "must be them): object to it - the request closes and nothing changes. Only before its "
        + "effectiveUtc (the 14-day notice period). Requires ManageUsers.")]
    public async Task<McpAdminRemovalOutcome> ContestAdminRemoval(
        [Description("Removal request id from list_admin_removal_requests.")] int requestId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);
        // Contest follows the same order as approve: permission, actor, organization scope, then
        // the service call.
        await RequireOwnOrganizationRequestAsync(actor, requestId, ct);

        return ToOutcome(await _removals.ContestAsync(actor, requestId, ct));
    }

    [McpServerTool(Name = "cancel_admin_removal", ReadOnly = false, OpenWorld = false)]
    [Description("Withdraw a pending Organization Admin removal request you made (the API key's creator "
        + "must be the requester). Nothing changes. Requires ManageUsers.")]
    public async Task<McpAdminRemovalOutcome> CancelAdminRemoval(
        [Description("Removal request id from list_admin_removal_requests.")] int requestId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageUsers");
        var actor = await _caller.RequireActorAsync(ct);
        // Cancel uses the same scope check, so only requests listed for the actor's organization
        // reach the service.
        await RequireOwnOrganizationRequestAsync(actor, requestId, ct);

        return ToOutcome(await _removals.CancelAsync(actor, requestId, ct));
    }

    // The act tools and the listing both scope to the key creator's own organization; this is the
    // tool-level not-found when the request lies outside it.
    private async Task RequireOwnOrganizationRequestAsync(ApplicationUser actor, int requestId, CancellationToken ct)
    {
        // Closed requests are included, so a request that is already closed still counts as found
        // here and is passed on to the service call that follows.
        var listed = await _removals.ListOwnOrganizationAsync(actor, includeClosed: true, ct);
        if (!listed.Succeeded) throw new McpException(Failure(listed.Outcome, listed.Message, null));
        // Failure with NotFound and a non-null message returns that message unchanged, here
        // "Removal request not found.".
        if (!listed.Requests.Any(r => r.Id == requestId))
            throw new McpException(Failure(AdminRemovalOutcome.NotFound, "Removal request not found.", null));
    }

    private static McpAdminRemovalOutcome ToOutcome(AdminRemovalResult result)
    {
        // A success that carries no request is also treated as a failure, so ToMcp is never given
        // a null request.
        if (!result.Succeeded || result.Request is null)
            throw new McpException(Failure(result.Outcome, result.Message, result.Field));

        // The days remaining are counted from the moment the response is built, not from when the
        // service acted.
        return new McpAdminRemovalOutcome(ToMcp(result.Request, DateTime.UtcNow), result.Applied, result.Message);
    }

    /// <summary>
    /// A ValidationFailed outcome with a field is prefixed with it, for example "reason: &lt;message&gt;".
    /// A NotFound without a message falls back to a fixed text, and RemoteUnavailable adds that nothing
    /// was changed.
    /// </summary>
    private static string Failure(AdminRemovalOutcome outcome, string? message, string? field) => outcome switch
    {
        AdminRemovalOutcome.NotFound => message ?? "The requested removal request does not exist.",
        AdminRemovalOutcome.ValidationFailed when field is not null => $"{field}: {message}",
        AdminRemovalOutcome.RemoteUnavailable => message + " Nothing was changed; try again later.",
        _ => message ?? "The operation could not be completed."
    };

    /// <summary>
    /// Deactivate maps to "deactivate" and every other action to "demote"; Status is sent as its
    /// enum name, and a request that is not pending reports 0 days remaining whatever its
    /// effectiveUtc.
    /// </summary>
    private static McpAdminRemovalRequest ToMcp(AdminRemovalRequestInfo r, DateTime now) => new(
        r.Id, r.TargetUserId, r.TargetEmail, r.RequestedByUserId, r.RequestedByEmail,
        r.Action == AdminRemovalAction.Deactivate ? "deactivate" : "demote",
        r.NewRole, r.Reason, r.Status.ToString(), r.CreatedUtc, r.EffectiveUtc,
        r.IsPending ? AdminRemovalRules.DaysRemaining(r.EffectiveUtc, now) : 0,
        r.ResolvedUtc, r.ResolutionNote);
}
