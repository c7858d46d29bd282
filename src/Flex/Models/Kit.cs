/*
 * Names an organization's kit and owns its collection of KitItem rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class Kit : ISyncable
{
    /// <summary>
    /// Starts Items as an empty list so a new kit can take items at once, though the property stays
    /// nullable and can be set back to null.
    /// </summary>
    public Kit()
    {
        Items = new List<KitItem>();
    }
    
    public int Id { get; set; }

    [Required]
    [Display(Name = "Kit Name")]
    public string Name { get; set; } = null!;

    [Display(Name = "Description")]
    public string? Description { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public virtual ICollection<KitItem>? Items { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Marked as a row version, which EF Core uses as a concurrency token on update.
    /// </summary>
    [Timestamp]
    public byte[]? RowVersion { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}
