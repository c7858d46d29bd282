using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// API key for automation/integration access to the Flex HTTP API.
/// The raw key is shown only once at creation time; only the hash (SHA-256)
/// is stored here. Revoked keys remain in the DB for audit purposes.
/// </summary>
[Table("ApiKeys")]
public class ApiKey
{
    /// <summary>
    /// Primary key. The class stores only the hash of the key, never the raw value.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Every key belongs to exactly one organization.
    /// </summary>
    [Required]
    public int OrganizationId { get; set; }

    /// <summary>Friendly name, e.g. "Shopify integration"</summary>
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = null!;

    /// <summary>First 12 characters of the raw key — safe to display for identification.</summary>
    [Required]
    [StringLength(20)]
    public string Prefix { get; set; } = null!;

    /// <summary>SHA-256 hash of the raw key. Never expose the raw key after creation.</summary>
    [Required]
    [StringLength(64)]
    public string KeyHash { get; set; } = null!;

    /// <summary>
    /// Comma-separated whitelist of permission strings.
    /// Supported values: "inventory.read", "inventory.write", "customers.read", "customers.write".
    /// </summary>
    [Required]
    public string Permissions { get; set; } = "inventory.read";

    /// <summary>
    /// Inactive and revoked are separate states. A key can be inactive without RevokedAt being set.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Defaults to UTC at construction, so the value reflects object creation time rather than
    /// insert time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null means the key never expires.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Null means unlimited. A value overrides the global per‑org default (e.g. 60 req/min).</summary>
    public int? RateLimitPerMinute { get; set; }

    /// <summary>Set when this key has been explicitly revoked via the UI or API.</summary>
    public DateTime? RevokedAt { get; set; }

    /// <summary>
    /// Optional, so keys made without a user context remain valid.
    /// </summary>
    [StringLength(450)]
    public string? CreatedByUserId { get; set; }

    // Navigation properties
    [ForeignKey("OrganizationId")]
    public virtual Organization Organization { get; set; } = null!;

    /// <summary>
    /// Nullable, to match the optional creator id above.
    /// </summary>
    [ForeignKey("CreatedByUserId")]
    public virtual ApplicationUser? CreatedByUser { get; set; }
}
