/*
 * Records one import run: the uploaded file and its text, the chosen vendor and saved template,
 * the mapping choices kept as JSON text, row counters, run timestamps, who created it, soft-delete
 * fields and the ISyncable fields. ImportTemplateId links the job to the template it used, and
 * ImportTemplate.ImportJobs lists the jobs that point back to it.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One spreadsheet import of a vendor's items, from upload through column mapping to the created
/// templates. Soft-deleted.
/// </summary>
public class ImportJob : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(255)]
    public string FileName { get; set; } = string.Empty;

    public long FileSize { get; set; }

    /// <summary>
    /// Nullable, so a job row can exist without the file's text.
    /// </summary>
    public string? CsvContent { get; set; }

    public int? VendorId { get; set; }
    public virtual Vendor? Vendor { get; set; }

    public int? ImportTemplateId { get; set; }
    public virtual ImportTemplate? ImportTemplate { get; set; }

    /// <summary>
    /// New jobs start as Pending; nothing in this class links Status to StartedAt or CompletedAt.
    /// </summary>
    public ImportStatus Status { get; set; } = ImportStatus.Pending;

    // Column mapping and transformation settings, as JSON
    public string? ColumnMappingJson { get; set; }
    /// <summary>
    /// Each of these columns is plain text; this class does not check its JSON shape.
    /// </summary>
    public string? CategoryColumnsJson { get; set; }
    public string? CategoryMappingJson { get; set; }
    public string? BarcodeColumnsJson { get; set; }
    [StringLength(200)]
    public string? PrimaryBarcodeColumn { get; set; }
    public string? SplitColumnsJson { get; set; }
    public string? SplitColumnsConfigJson { get; set; }
    public string? TemplateColumnsJson { get; set; }
    public string? TemplateAssignmentJson { get; set; }
    public string? DualPriceConfigJson { get; set; }
    public string? DuplicateResolutionJson { get; set; }

    /// <summary>Name of the import template to save once the import completes.</summary>
    [StringLength(200)]
    public string? PendingTemplateName { get; set; }

    // Progress
    public int TotalRows { get; set; }
    /// <summary>
    /// Nothing in this class keeps ProcessedRows equal to SuccessfulRows plus FailedRows or within
    /// TotalRows.
    /// </summary>
    public int ProcessedRows { get; set; }
    public int SuccessfulRows { get; set; }
    public int FailedRows { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// A free-text value with no navigation property.
    /// </summary>
    public string? CreatedBy { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public string? DeletedBy { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
