using System;
using System.Collections.Generic;
using System.Linq;

namespace Flex.Models;

/// <summary>
/// Leaving Organization Admin rules. Removing an Organization Admin needs their active consent OR a
/// 14-day notice that lapses unless the admin contests it. Edits that would remove an Organization
/// Admin raise a pending <see cref="AdminRemovalRequest"/> instead of completing directly. The
/// package-pure decisions stay in this class so every caller shares one set of constants. System
/// Admins commit these directly.
/// </summary>
public static class AdminRemovalRules
{
    /// <summary>The minimum notice a removal request gives, during which the admin can contest it.</summary>
    public static readonly TimeSpan NoticePeriod = TimeSpan.FromDays(NoticeDays);

    /// <summary>The roles an Organization Admin may be demoted to.</summary>
    public static readonly IReadOnlyList<string> DemotionRoles =
    [
        "Manager",
        "User",
    ];

    /// <summary>Days in the notice.</summary>
    public const int NoticeDays = 14;

    /// <summary>The Organization Admin rank in the <see cref="Rank(string?)"/> rank space.</summary>
    public const int OrganizationAdminRank = 3;

    /// <summary>Reasons are stored, fed to dialogs, and logged; cap them so none can grow without bound.</summary>
    public const int MaxReasonLength = 500;

    /// <summary>Refusal text when a direct edit would remove an Organization Admin.</summary>
    public const string RequestRequiredMessage = "Removing an Organization Admin needs their approval or 14 days' notice: send a removal request instead.";

    /// <summary>The single most important inequality: one Organization Admin always remains, with or without a consent.</summary>
    public const string LastAdminMessage = "This is the organization's last active Organization Admin. Make someone else an Organization Admin first.";

    public const string NotAnAdminTargetMessage = "Only Organization Admins need a removal request; change this account directly.";
    public const string RequesterNotAdminMessage = "Only an active Organization Admin of the organization can request an admin's removal.";
    public const string SystemAdminDirectMessage = "System Admins change roles directly; removal requests are for Organization Admins.";
    public const string AlreadyPendingMessage = "A removal request for this admin is already pending.";
    public const string InvalidRoleMessage = "A demotion must be to Manager or User.";
    public const string AlreadyInactiveMessage = "This account is already deactivated.";
    public const string NotTargetMessage = "Only the admin named in the request can approve or contest it.";
    public const string NotRequesterMessage = "Only the admin who made the request can cancel it.";
    /// <summary>
    /// The text says "14-day" as a literal, so keep it in step with NoticeDays.
    /// </summary>
    public const string NoticeEndedMessage = "The 14-day notice period has ended; the removal can no longer be contested.";
    public const string NotDueMessage = "The notice period has not ended yet.";
    public const string TargetNoLongerAdminNote = "The account is no longer an Organization Admin.";
    public const string RequesterGoneNote = "The requester is no longer an active Organization Admin.";

    /// <summary>The reason must be within <see cref="MaxReasonLength"/>; spelled with the runtime value so the count is never a drifting literal.</summary>
    public static string ReasonTooLongMessage
        => $"The reason must be at most {MaxReasonLength} characters.";

    /// <summary>Refusal text for a request whose status has moved on from pending.</summary>
    public static string NotPendingMessage(AdminRemovalStatus status)
        => $"This removal request is already {status.ToString().ToLowerInvariant()}.";

    /// <summary>When a request created at <paramref name="createdUtc"/> comes due.</summary>
    public static DateTime EffectiveUtc(DateTime createdUtc) => createdUtc + NoticePeriod;

    /// <summary>Whole days left, rounded up so a request never reports zero while it is still pending.</summary>
    public static int DaysRemaining(DateTime effectiveUtc, DateTime nowUtc)
        => effectiveUtc <= nowUtc ? 0 : (int)Math.Ceiling((effectiveUtc - nowUtc).TotalDays);

    /// <summary>Rank of a role name; unknown roles rank 0.</summary>
    public static int Rank(string? role) => role switch
    {
        "SystemAdmin" => 4,
        "OrganizationAdmin" => 3,
        "Manager" => 2,
        "User" => 1,
        _ => 0,
    };

    /// <summary>Highest rank held, for a user with several named roles; no roles ranks 0.</summary>
    public static int Rank(IEnumerable<string?> roles) => roles.Select(Rank).DefaultIfEmpty(0).Max();

    /// <summary>
    /// True when a requested edit would remove an active Organization Admin's role: deactivating, or
    /// moving the role to one below Organization Admin. Reinstating or re-granting is never a removal.
    /// </summary>
    public static bool IsRemoval(int targetRank, bool targetActive, bool? newActive, string? newRole)
        => targetRank == OrganizationAdminRank
            && ((newActive == false && targetActive) || (newRole is not null && Rank(newRole) < OrganizationAdminRank));

    /// <summary>
    /// Why the CALLER must refuse an edit it is about to commit (Organization Admin has no direct
    /// commit path; the "last admin" inequality wins), or null to allow it.
    /// </summary>
    public static string? DirectChangeRefusal(bool actorIsSystemAdmin, bool isRemoval, bool targetActive, int otherActiveAdmins)
    {
        // A change that removes nothing, such as a promotion or a reinstatement, is allowed
        // whatever the actor and however many admins remain.
        if (!isRemoval)
        {
            return null;
        }

        // The <= 0 floor is the inequality; nothing can ever win against it.
        if (targetActive && otherActiveAdmins <= 0)
        {
            // This is checked before the System Admin bypass, so not even a System Admin can
            // remove the last active Organization Admin. An inactive target skips it, because
            // removing that admin leaves the active count unchanged.
            return LastAdminMessage;
        }

        // Only a System Admin commits a removal directly. Everyone else, Organization Admins
        // included, has to raise a request.
        return actorIsSystemAdmin ? null : RequestRequiredMessage;
    }

    /// <summary>Why a request cannot be created, or null. Rules are evaluated against the target's CURRENT row.</summary>
    public static string? CreateRefusal(int requesterRank, bool requesterActive, bool sameOrganization,
        int targetRank, bool targetActive, AdminRemovalAction action, string? newRole, string? reason,
        bool pendingExists, int otherActiveAdmins)
    {
        // Rank 4 (System Admin) is refused before the activity and organization checks, so a
        // System Admin always gets the "change roles directly" text.
        if (requesterRank > OrganizationAdminRank)
        {
            return SystemAdminDirectMessage;
        }

        // Any rank other than 3 gets this one message, including unknown roles at rank 0. So does
        // an inactive requester or one from another organization.
        if (requesterRank != OrganizationAdminRank || !requesterActive || !sameOrganization)
        {
            return RequesterNotAdminMessage;
        }

        if (targetRank != OrganizationAdminRank)
        {
            return NotAnAdminTargetMessage;
        }

        // The list membership test is case-sensitive: "Manager" passes, "manager" is refused.
        if (action == AdminRemovalAction.Demote && (newRole is null || !DemotionRoles.Contains(newRole)))
        {
            return InvalidRoleMessage;
        }

        // Only a Deactivate of an already inactive target is refused here; demoting an inactive
        // admin can still be requested.
        if (action == AdminRemovalAction.Deactivate && !targetActive)
        {
            return AlreadyInactiveMessage;
        }

        // A null reason is accepted. Length is counted in UTF-16 characters: 500 passes and 501 is
        // refused.
        if (reason is not null && reason.Length > MaxReasonLength)
        {
            return ReasonTooLongMessage;
        }

        // The duplicate check comes after the input checks, so malformed input reports its own
        // message first.
        if (pendingExists)
        {
            return AlreadyPendingMessage;
        }

        // The last-admin rule is checked last, against the current count, and only while the
        // target is active.
        return targetActive && otherActiveAdmins <= 0 ? LastAdminMessage : null;
    }

    /// <summary>
    /// Who may act on a pending removal, and how. <paramref name="verb"/> is the actor's intent, not a
    /// status. Approve and Contest belong to the target; Cancel belongs to the requester or a System
    /// Admin; Apply carries no actor check and is allowed only once the notice has run.
    /// </summary>
    public static AdminRemovalDecision Decide(AdminRemovalVerb verb, AdminRemovalStatus status,
        DateTime effectiveUtc, DateTime nowUtc, bool actorIsTarget, bool actorIsRequester, bool actorIsSystemAdmin)
    {
        // This reads as (Approve or Contest) and not the target. Actor checks run before the
        // status check, so an outsider gets Forbidden rather than a status Conflict.
        if (verb is AdminRemovalVerb.Approve or AdminRemovalVerb.Contest && !actorIsTarget)
        {
            return new AdminRemovalDecision(AdminRemovalRefusal.Forbidden, NotTargetMessage);
        }

        // A System Admin may cancel any request. Apply has no actor check at all.
        if (verb == AdminRemovalVerb.Cancel && !actorIsRequester && !actorIsSystemAdmin)
        {
            return new AdminRemovalDecision(AdminRemovalRefusal.Forbidden, NotRequesterMessage);
        }

        if (status != AdminRemovalStatus.Pending)
        {
            // The status is lowercased into the text, for example Applied becomes "This removal
            // request is already applied."
            return new AdminRemovalDecision(AdminRemovalRefusal.Conflict, NotPendingMessage(status));
        }

        // End the window: at exactly effectiveUtc the notice is over and nothing may be contested.
        if (verb == AdminRemovalVerb.Contest && nowUtc >= effectiveUtc)
        {
            // Created at day 0 12:00, the request is effective at day 14 12:00. Contest at 11:59
            // is allowed; at 12:00 it is refused and Apply is allowed.
            return new AdminRemovalDecision(AdminRemovalRefusal.Conflict, NoticeEndedMessage);
        }

        // Apply only once the notice has run; an approval takes effect at once.
        return verb == AdminRemovalVerb.Apply && nowUtc < effectiveUtc
            ? new AdminRemovalDecision(AdminRemovalRefusal.Conflict, NotDueMessage)
            : AdminRemovalDecision.Allow;
    }

    /// <summary>
    /// Why a pending removal lapsed instead of applying. Same re-verification as the requestable
    /// refusals, except last-admin is absent while the target is already inactive and the
    /// requester-not-admin note is absent once the target consented.
    /// </summary>
    public static string? LapseReason(bool consented, int targetRank, bool targetInOrganization, bool targetActive,
        AdminRemovalAction action, bool requesterStillActiveAdmin, int otherActiveAdmins)
    {
        // A target that left the organization or changed rank, including up to System Admin,
        // lapses the request rather than applying it.
        if (!targetInOrganization || targetRank != OrganizationAdminRank)
        {
            return TargetNoLongerAdminNote;
        }

        if (action == AdminRemovalAction.Deactivate && !targetActive)
        {
            return AlreadyInactiveMessage;
        }

        // A consented removal still applies after the requester has stopped being an active admin.
        // Only the sweep path needs the requester.
        if (!consented && !requesterStillActiveAdmin)
        {
            return RequesterGoneNote;
        }

        // The last-admin rule is re-checked at apply time, because other admins may have left
        // during the notice.
        return targetActive && otherActiveAdmins <= 0 ? LastAdminMessage : null;
    }

    /// <summary>The terminal status an applied removal records: Approved when the target consented, Applied when the sweep ran it.</summary>
    public static AdminRemovalStatus AppliedStatus(bool byApproval) => byApproval ? AdminRemovalStatus.Approved : AdminRemovalStatus.Applied;

    /// <summary>The intent of a removal, "deactivate" or "demote to " plus the new role.</summary>
    public static string Describe(AdminRemovalAction action, string? newRole)
        => action == AdminRemovalAction.Deactivate ? "deactivate" : "demote to " + newRole;
}
