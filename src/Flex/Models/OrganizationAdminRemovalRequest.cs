using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A request to remove an admin (delete or demote) that a second admin confirms within a
/// confirmation window.
/// </summary>
public class OrganizationAdminRemovalRequest
{
    /// <summary>
    /// Not ISyncable, so these requests carry no sync metadata.
    /// </summary>
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. The navigation stays empty until EF loads it.
    /// </summary>
    public virtual Organization Organization { get; set; } = null!;

    [Required, StringLength(450)]
    public string TargetUserId { get; set; } = string.Empty;

    /// <summary>
    /// Stored as text, like RequestedByEmail, so the request still names the target after a Delete
    /// removes the account.
    /// </summary>
    [Required, StringLength(256)]
    public string TargetEmail { get; set; } = string.Empty;

    /// <summary>Delete (remove the account) or Demote (carry <see cref="NewRole"/>).</summary>
    public AdminRemovalAction Action { get; set; }

    /// <summary>The role to leave the target with when <see cref="Action"/> is Demote.</summary>
    [StringLength(64)]
    public string? NewRole { get; set; }

    [StringLength(AdminRemovalRules.MaxReasonLength)]
    public string? Reason { get; set; }

    /// <summary>The requesting admin.</summary>
    [Required, StringLength(450)]
    public string RequestedByUserId { get; set; } = string.Empty;

    [Required, StringLength(256)]
    public string RequestedByEmail { get; set; } = string.Empty;

    public AdminRemovalStatus Status { get; set; }

    public DateTime CreatedUtc { get; set; }

    /// <summary>The confirmation window's end; the action applies at/after this.</summary>
    public DateTime EffectiveUtc { get; set; }

    public DateTime? ResolvedUtc { get; set; }

    /// <summary>Who cancelled or confirmed — stored as an email string, not a foreign key.</summary>
    [StringLength(256)]
    public string? ResolvedByEmail { get; set; }

    [StringLength(500)]
    public string? ResolutionNote { get; set; }
}
