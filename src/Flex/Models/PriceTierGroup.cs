using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Named group of ItemTemplates for price tiering. When a user orders 2+ items from
/// a group, a computed adjustment amount is added to the invoice subtotal before discount.
/// </summary>
public class PriceTierGroup : ISyncable
{
    /// <summary>
    /// Membership and formulas are stored in separate tables. IsDeleted is a soft delete, so the
    /// row stays and can still sync.
    /// </summary>
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = null!;

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public virtual ICollection<PriceTierGroupMember> Members { get; set; } = new List<PriceTierGroupMember>();

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
