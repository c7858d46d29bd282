using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A tenant's per-module subscription record. One row per (organization, module)
/// pair. Never hard-deleted: <see cref="IsDeleted"/> is a soft flag.
/// </summary>
public class OrganizationModule : ISyncable
    {
    public int Id { get; set; }

    /// <summary>
    /// Should be unique together with ModuleKey, one row per pair; nothing in this class enforces
    /// that.
    /// </summary>
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    /// <summary>
    /// Platform-key string for an optional module (e.g. "logistics").
    /// </summary>
    [Required]
    [StringLength(50)]
    public string ModuleKey { get; set; } = string.Empty;

    /// <summary>
    /// Status alone is not enough; IsActive also checks the soft-delete flag.
    /// </summary>
    public ModuleActivationStatus Status { get; set; }

    public DateTime? ActivatedUtc { get; set; }
    public DateTime? DeactivatedUtc { get; set; }

    [StringLength(256)]
    public string? ActivatedBy { get; set; }

    [StringLength(256)]
    public string? DeactivatedBy { get; set; }

    /// <summary>"stripe" / "sandbox". Identifies which provider bills this module.</summary>
    [StringLength(50)]
    public string BillingProvider { get; set; } = "sandbox";

    [StringLength(200)]
    public string? BillingReference { get; set; }

    /// <summary>
    /// Stored per row, so an org's price stays fixed when list prices change.
    /// </summary>
    public decimal MonthlyPrice { get; set; }
    public DateTime? NextBillingUtc { get; set; }

    [StringLength(500)]
    public string? Notes { get; set; }

    /// <summary>Soft-delete marker — rows are never hard-deleted.</summary>
    public bool IsDeleted { get; set; }

    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// A deleted row is never active even if Status still reads Active.
    /// </summary>
    public bool IsActive => !IsDeleted && Status == ModuleActivationStatus.Active;

    /// <summary>
    /// Switched off but still on until its paid term ends: Active with an end date set.
    /// </summary>
    public bool IsEnding => IsActive && DeactivatedUtc.HasValue;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
