/*
 * Entity classes for transfers and the manifests that group them. A manifest carries a source and
 * destination location plus handler, vehicle and carrier details. Each transfer has its own
 * locations, status, handler and line items, and may point at a manifest through ManifestId.
 * Nothing in these classes makes a transfer's locations match those of its manifest.
 * TransferConfiguration adds the delete behaviors and the unique manifest number.
 */
using Flex.Models.Core;
using Flex.Models.Enums;
using Flex.Models.Interfaces;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

[Table("TransferManifests")]
public class TransferManifest : BaseEntity
{
    [Key]
    public int Id { get; set; }

    [Required]
    [StringLength(30)]
    public string ManifestNumber { get; set; } = null!;

    /// <summary>
    /// Date defaults to the UTC time at which the object is created.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;

    // Origin/Destination are shared across all transfers in the manifest
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }

    // Handler/Vehicle info (wizard or batch level)
    [StringLength(20)]
    public string? VehiclePlate { get; set; }

    [StringLength(200)]
    public string? HandlerName { get; set; }

    /// <summary>Optional third-party courier/carrier name (e.g. "Bolt", "Uber", "DHL"). Free text — no reference table.</summary>
    [StringLength(200)]
    public string? CarrierName { get; set; }

    /// <summary>
    /// HandledByUserId is the foreign key behind HandledByUser, while HandlerName is independent
    /// free text, so the two can differ.
    /// </summary>
    [StringLength(450)]
    public string? HandledByUserId { get; set; }

    [StringLength(1000)]
    public string? Notes { get; set; }

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }
    [StringLength(450)]
    public string? LastModifiedByUserId { get; set; }

    // Navigation properties
    [ForeignKey("SourceLocationId")]
    public virtual Location SourceLocation { get; set; } = null!;
    [ForeignKey("DestinationLocationId")]
    public virtual Location DestinationLocation { get; set; } = null!;
    [ForeignKey("HandledByUserId")]
    public virtual ApplicationUser? HandledByUser { get; set; }

    /// <summary>
    /// The collection starts as an empty list, so code can add transfers without a null check.
    /// </summary>
    public virtual ICollection<Transfer> Transfers { get; set; } = new List<Transfer>();
}

[Table("Transfers")]
public class Transfer : BaseEntity
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Both location ids are non-nullable ints, so every transfer needs a source and a destination.
    /// </summary>
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public DateTime Date { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// New transfers start as Scheduled in code; the mapping sets no database default for Status,
    /// which is stored as the enum name.
    /// </summary>
    public TransferStatus Status { get; set; } = TransferStatus.Scheduled;

    // Streamlined: No transport coordination fields

    [StringLength(1000)]
    public string? Notes { get; set; }

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }
    [StringLength(450)]
    public string? LastModifiedByUserId { get; set; }

    // Manifest reference (groups transfers sharing origin/destination)
    public int? ManifestId { get; set; }

    // Person handling this specific transfer (FK to ApplicationUser)
    // HandlerName removed - use HandledByUser.DisplayName instead
    [StringLength(450)]
    public string? HandledByUserId { get; set; }

    // Navigation properties
    [ForeignKey("SourceLocationId")]
    public virtual Location SourceLocation { get; set; } = null!;
    [ForeignKey("DestinationLocationId")]
    public virtual Location DestinationLocation { get; set; } = null!;
    [ForeignKey("HandledByUserId")]
    public virtual ApplicationUser? HandledByUser { get; set; }
    [ForeignKey("ManifestId")]
    public virtual TransferManifest? Manifest { get; set; }
    public virtual ICollection<TransferItem> TransferItems { get; set; } = new List<TransferItem>();
    public virtual ICollection<ItemEvent> ItemEvents { get; set; } = new List<ItemEvent>();
}
