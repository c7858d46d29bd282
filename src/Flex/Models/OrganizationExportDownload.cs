using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// An export file waiting behind an emailed download link. Only the hash of the link's token is
/// stored; the row and file expire at ExpiresUtc.
/// </summary>
public class OrganizationExportDownload
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(128)]
    public string TokenHash { get; set; } = string.Empty;

    [Required]
    [StringLength(255)]
    public string FileName { get; set; } = string.Empty;

    [Required]
    [StringLength(255)]
    public string StoredFileName { get; set; } = string.Empty;

    public long SizeBytes { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }

    public int DownloadCount { get; set; }
    public DateTime? LastDownloadedUtc { get; set; }
}
