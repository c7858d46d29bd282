using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// An API key for the platform administration API. Only the hash is stored; Prefix identifies the
/// key in lists and lookups.
/// </summary>
public class PlatformAdminApiKey
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(32)]
    public string Prefix { get; set; } = string.Empty;

    [Required]
    public string KeyHash { get; set; } = string.Empty;

    /// <summary>Comma-separated IPs/CIDR ranges the key may be used from; null allows any.</summary>
    public string? AllowedIpRanges { get; set; }

    public string? CreatedByUserId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
}
