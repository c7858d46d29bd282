/*
 * Entity class for a time entry: work of a given type done by a user against an entity identified
 * by EntityType and EntityId, with optional rate, amount and currency figures and fulfillment
 * fields. Data annotations set column lengths and TimeEntryConfiguration adds the rest; where the
 * two overlap, EF Core's fluent configuration takes precedence.
 */
using Flex.Models.Core;
using Flex.Models.Enums;
using Flex.Models.Interfaces;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

[Table("TimeEntries")]
public class TimeEntry : BaseEntity
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// EntityId is read together with EntityType, and no navigation property ties it to a specific
    /// table.
    /// </summary>
    public EntityType EntityType { get; set; }
    public int EntityId { get; set; }
    [Required]
    [StringLength(100)]
    public string WorkType { get; set; } = null!; // "Podied", "Freed", "Repair", "Clean", "Receiving", "Departing"
    public string? Description { get; set; }

    /// <summary>
    /// StartDate is set to the current UTC time when the object is constructed, and loading a row
    /// from the database overwrites it.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.UtcNow;
    public DateTime? EndDate { get; set; }

    public decimal? HourlyRate { get; set; }
    public decimal? Amount { get; set; }
    [Required]
    [StringLength(10)]
    public string Currency { get; set; } = "USD";
    /// <summary>
    /// Stored at six decimals by the mapping.
    /// </summary>
    public decimal? ExchangeRate { get; set; }

    public decimal DurationHours { get; set; }

    [Required]
    [StringLength(450)]
    public string PerformedByUserId { get; set; } = null!;
    [Required]
    [StringLength(200)]
    public string PerformedByUserName { get; set; } = null!;

    // === FULFILLMENT TRACKING ===
    [StringLength(50)]
    public string? ExternalWorkOrderNumber { get; set; }
    [StringLength(200)]
    public string? SupplierName { get; set; }
    public int ProcessingTimeMinutes { get; set; } = 0;

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }
    [StringLength(450)]
    public string? LastModifiedByUserId { get; set; }

    // Navigation properties
    [ForeignKey("PerformedByUserId")]
    public virtual ApplicationUser PerformedBy { get; set; } = null!;
}
