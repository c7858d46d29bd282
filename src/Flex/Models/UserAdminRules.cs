namespace Flex.Models;

/// <summary>
/// The rules the user-administration endpoints decide with, in one place: who may manage whom,
/// which roles exist to be handed out, and the authority-ceiling reading of an API key's
/// permission list.
/// </summary>
public static class UserAdminRules
{
    /// <summary>The exact refusal for a caller without user administration at all.</summary>
    public const string NotAdminMessage = "Unauthorized: OrganizationAdmin access required";

    /// <summary>The refusal for trying to manage one's own account here.</summary>
    public const string SelfMessage = "You cannot manage your own account here";

    /// <summary>The refusal for managing an account the caller does not outrank.</summary>
    public const string LesserRoleMessage = "You can only manage users with a lesser role than your own";

    /// <summary>The refusal for granting a role above the caller's own.</summary>
    public const string RoleAboveOwnMessage = "You cannot grant a role above your own.";

    /// <summary>The refusal for naming SystemAdmin — the role exists but is never handed out
    /// here.</summary>
    public const string SystemAdminMessage = "The SystemAdmin role cannot be assigned here.";

    /// <summary>The refusal naming a role this family does not hand out — string equality, no case
    /// folding.</summary>
    public static string InvalidRoleMessage(string role) =>
        $"Invalid role: {role}. Allowed: {string.Join(", ", AssignableRoles)}";

    /// <summary>The 403 for an API key trying to grant permissions it does not itself hold — the
    /// authority-ceiling refusal, listing the excess so the caller can correct the request.</summary>
    public static string BeyondLimitMessage(IEnumerable<string> permissions) =>
        $"This API key cannot grant permissions it does not hold: {string.Join(", ", permissions)}.";

    /// <summary>The roles this family will hand out, highest first. SystemAdmin — and every other
    /// role not listed — is not assignable here, whatever rank the actor reaches.</summary>
    public static readonly IReadOnlyList<string> AssignableRoles =
    [
        "OrganizationAdmin",
        "Manager",
        "User"
    ];

    /// <summary>The rank every user-administration verb requires of the actor — OrganizationAdmin
    /// and above.</summary>
    public const int AdminRank = 3;

    /// <summary>
    /// Whether an actor of the given rank may manage the seat of the given rank: never their own,
    /// only as an admin, and always a strictly lesser rank.
    /// </summary>
    public static bool CanManage(int actorRank, int targetRank, bool isSelf) =>
        !isSelf && actorRank >= AdminRank && actorRank > targetRank;

    /// <summary>
    /// Whether a creation may hand out exactly this role: a listed role and an admin caller, and
    /// never one above the caller's own rank — an OrganizationAdmin may create another
    /// OrganizationAdmin or below. SystemAdmin never passes, whatever rank the actor reaches.
    /// </summary>
    public static bool CanCreateWithRole(int actorRank, string role) =>
        IsAssignable(role) && actorRank >= AdminRank && FlexRoles.StandardRank(role) <= actorRank;

    /// <summary>
    /// Whether a role edit may move an account to, or leave it at, exactly this role: the same
    /// set as creation (nobody may take SystemAdmin here — including re-stating it on an account
    /// that already holds it), and never one above the actor's own rank.
    /// </summary>
    public static bool CanSetRole(int actorRank, string role) =>
        IsAssignable(role) && actorRank >= AdminRank && FlexRoles.StandardRank(role) <= actorRank;

    /// <summary>Whether the role is one this family will hand out.</summary>
    public static bool IsAssignable(string role) =>
        role != null && AssignableRoles.Contains(role);

    /// <summary>
    /// Which permission names a grant list holds beyond a limit: known names first in catalog
    /// order, then names outside the catalog in ordinal order.
    /// </summary>
    public static IReadOnlyList<string> BeyondLimit(IEnumerable<string> granted, IEnumerable<string> limit)
    {
        // Comparison is ordinal, so a name differing only in letter case from one in the limit
        // counts as excess. An empty limit makes every granted name excess.
        var allowed = new HashSet<string>(limit, StringComparer.Ordinal);
        // Duplicates in the grant list collapse to one entry. An empty grant list yields an empty
        // result.
        var excess = new HashSet<string>(granted.Where(p => !allowed.Contains(p)), StringComparer.Ordinal);
        // Catalog names follow FlexPermissions.All order. Names outside the catalog follow, sorted
        // ordinally: with an empty limit, a grant of "zz", "aa" and nothing from the catalog
        // returns "aa", "zz".
        return FlexPermissions.All.Select(p => p.Name).Where(excess.Contains)
            .Concat(excess.Where(p => FlexPermissions.All.All(d => d.Name != p)).OrderBy(p => p, StringComparer.Ordinal))
            .ToList();
    }
}
