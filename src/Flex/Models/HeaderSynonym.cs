using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A spreadsheet column header that the import maps to a property, category or barcode. Built-in
/// synonyms have no organization; an organization's own ones override them.
/// </summary>
public class HeaderSynonym : ISyncable
{
    public int Id { get; set; }

    /// <summary>Null for a built-in synonym shared by every organization.</summary>
    public int? OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Synonym { get; set; } = string.Empty;

    public HeaderMappingType MappingType { get; set; }

    [StringLength(200)]
    public string? PropertyName { get; set; }

    [StringLength(50)]
    public string? BarcodeType { get; set; }

    /// <summary>Higher wins when several synonyms match a header.</summary>
    public int Priority { get; set; }

    public bool IsBuiltIn { get; set; }
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
