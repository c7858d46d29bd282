/*
 * Stores one administrative import run as a single row: the idempotency key and content hash that
 * identify the request, the admin API key and target organization, per-row outcome counts, and a
 * status string that starts as InProgress, with result JSON and completion time null until set.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class AdminImportRecord
{
    public long Id { get; set; }

    [Required]
    [StringLength(128)]
    public string IdempotencyKey { get; set; } = string.Empty;

    [Required]
    [StringLength(32)]
    public string ImportKind { get; set; } = "customers";

    [Required]
    [StringLength(64)]
    public string ContentSha256 { get; set; } = string.Empty;

    public int PlatformAdminApiKeyId { get; set; }

    public int TargetOrganizationId { get; set; }

    public int TotalRows { get; set; }

    public int Created { get; set; }

    public int Updated { get; set; }

    public int Skipped { get; set; }

    public int Failed { get; set; }

    [Required]
    [StringLength(16)]
    public string Status { get; set; } = "InProgress";

    public string? ResultJson { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime? CompletedUtc { get; set; }
}
