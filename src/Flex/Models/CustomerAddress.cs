/*
 * Maps one customer address for Entity Framework: annotations set display labels and length limits
 * for validation, RowVersion guards against concurrent edits, and the ISyncable fields carry its
 * sync state.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One of a customer's addresses (service location, mailing address). At most one is the
/// customer's primary address. CustomerSyncId links the address to its customer across databases
/// and is stamped on save.
/// </summary>
public class CustomerAddress : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }
    /// <summary>
    /// Starts as null despite its non-null type and holds the customer once EF loads or attaches
    /// it.
    /// </summary>
    public virtual Customer Customer { get; set; } = null!;

    /// <summary>
    /// Name is the only required text; every other address field may be left null.
    /// </summary>
    [Required]
    [Display(Name = "Location Name")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Address")]
    [StringLength(200)]
    public string? Address { get; set; }

    [Display(Name = "Address Line 2")]
    [StringLength(200)]
    public string? Address2 { get; set; }

    [StringLength(100)]
    public string? City { get; set; }

    [Display(Name = "State/Province")]
    [StringLength(50)]
    public string? State { get; set; }

    [Display(Name = "ZIP/Postal Code")]
    [StringLength(20)]
    public string? PostalCode { get; set; }

    [StringLength(100)]
    public string? Country { get; set; }

    [Display(Name = "Mailing Address")]
    public bool IsMailingAddress { get; set; }

    [Display(Name = "Primary Address")]
    public bool IsPrimary { get; set; }

    public bool IsActive { get; set; } = true;

    public string? Notes { get; set; }

    public string? CreatedBy { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object is built, not when it is saved.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    /// <summary>
    /// Concurrency token: EF rejects an update whose RowVersion no longer matches the stored row.
    /// </summary>
    [Timestamp]
    public byte[]? RowVersion { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
