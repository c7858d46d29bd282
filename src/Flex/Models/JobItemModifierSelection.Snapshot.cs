using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Persisted snapshot of a specific modifier option selected on a JobItem.
/// Stores a copy of the name and upcharge at the time of selection so
/// historical data is immune to future modifier option edits or deletions.
/// </summary>
public class JobItemModifierSelection : ISyncable
{
    public int Id { get; set; }

    /// <summary>FK to the parent JobItem row.</summary>
    public int JobItemId { get; set; }
    /// <summary>
    /// The Guid mirror of JobItemId lets a selection attach to a JobItem that has only been created
    /// offline.
    /// </summary>
    public Guid? JobItemSyncId { get; set; }
    public virtual JobItem JobItem { get; set; } = null!;

    /// <summary>
    /// Optional FK to the live modifier option — null if the option was deleted
    /// after this selection was made.
    /// </summary>
    public int? ModifierOptionId { get; set; }
    public Guid? ModifierOptionSyncId { get; set; }
    public virtual ItemTemplateModifierOption? ModifierOption { get; set; }

    /// <summary>Snapshot of the group name (e.g. "Color").</summary>
    [Required, StringLength(100)]
    public string GroupName { get; set; } = null!;

    /// <summary>Snapshot of the option name (e.g. "Red").</summary>
    [Required, StringLength(150)]
    public string OptionName { get; set; } = null!;

    /// <summary>Upcharge at the time of selection, added to the final SKU price.</summary>
    public decimal UnitUpcharge { get; set; }

    /// <summary>How many of this modifier option were selected (typically 1, can be 2+ for add units).</summary>
    public int Quantity { get; set; } = 1;

    public bool IsDeleted { get; set; } = false;
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
