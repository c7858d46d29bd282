using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A named number an organization can use in property calculations. Names are unique per
/// organization.
/// </summary>
public class GlobalVariable : ISyncable
{
    public int Id { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public decimal Value { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
