/*
 * Defines an organization's automation rule: a trigger event name, an action type, optional
 * conditions and action parameters kept as raw JSON strings, and counters for triggers and
 * consecutive failures.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class AutomationRule
{
    public const int AutoDisableThreshold = 20;

    public int Id { get; set; }

    public int OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(64)]
    public string TriggerEvent { get; set; } = string.Empty;

    public string? ConditionsJson { get; set; }

    public AutomationActionType ActionType { get; set; }

    public string? ActionParamsJson { get; set; }

    public bool IsActive { get; set; } = true;

    public int ConsecutiveFailureCount { get; set; }

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? LastTriggeredUtc { get; set; }

    public int TriggerCount { get; set; }

    /// <summary>
    /// Separate from IsActive, which starts true, so a rule can be inactive without being deleted,
    /// and a deleted rule stays as a row with this flag set.
    /// </summary>
    public bool IsDeleted { get; set; }

    public DateTime UpdatedUtc { get; set; }

    [StringLength(256)]
    public string? UpdatedBy { get; set; }

    public virtual Organization Organization { get; set; } = null!;
}
