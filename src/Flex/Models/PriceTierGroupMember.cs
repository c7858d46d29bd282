using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Joins an ItemTemplate to a PriceTierGroup. Composite unique: (PriceTierGroupId, ItemTemplateId).
/// </summary>
public class PriceTierGroupMember : ISyncable
{
    /// <summary>
    /// The composite uniqueness rule means an item template can appear at most once in a given
    /// group.
    /// </summary>
    public int Id { get; set; }

    public int PriceTierGroupId { get; set; }
    public Guid? PriceTierGroupSyncId { get; set; }  // Sync identifier for FK
    public virtual PriceTierGroup PriceTierGroup { get; set; } = null!;

    public int ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }  // Sync identifier for FK
    public virtual ItemTemplate ItemTemplate { get; set; } = null!;

    /// <summary>
    /// Soft delete keeps the row for sync, so a re-add may have to reuse or revive the deleted row
    /// to keep the pair unique.
    /// </summary>
    public bool IsDeleted { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
