/*
 * Describes an organization's API key as stored: a name, a prefix, a hash of the key, permissions
 * kept as a JSON array string, optional rate, expiry and IP-range limits, and the ISyncable sync
 * fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace Flex.Models;

public class ApiKey : ISyncable
{
    public const string KeyMarker = "flx_live_";
    public const int RandomLength = 32;

    public const int PrefixLength = 17;

    public int Id { get; set; }

    public int OrganizationId { get; set; }

    public virtual Organization Organization { get; set; } = null!;

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [StringLength(32)]
    public string Prefix { get; set; } = string.Empty;

    [Required]
    [StringLength(400)]
    public string KeyHash { get; set; } = string.Empty;

    public string PermissionsJson { get; set; } = "[]";

    [NotMapped]
    public List<string> Permissions
    {
        get
        {
            if (string.IsNullOrEmpty(PermissionsJson)) return [];
            try { return JsonSerializer.Deserialize<List<string>>(PermissionsJson) ?? []; }
            catch { return []; }
        }
        set => PermissionsJson = JsonSerializer.Serialize(value ?? []);
    }

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime? LastUsedUtc { get; set; }

    public DateTime? RevokedUtc { get; set; }

    public int? RateLimitPerMinute { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    [StringLength(2000)]
    public string? AllowedIpRanges { get; set; }

    [NotMapped]
    public bool IsRevoked => RevokedUtc != null;

    /// <summary>
    /// Expiry is inclusive, so at exactly ExpiresUtc the key counts as expired; a null ExpiresUtc
    /// never expires.
    /// </summary>
    public bool IsExpiredAt(DateTime utcNow) => ExpiresUtc != null && ExpiresUtc <= utcNow;

    /// <summary>
    /// Exact, case-sensitive match against the list, which is parsed again from JSON on every call.
    /// </summary>
    public bool HasPermission(string permission) => Permissions.Contains(permission);

    public Guid SyncId { get; set; }

    public DateTime? LastSyncedUtc { get; set; }

    public int SyncVersion { get; set; }

    public bool IsPendingSync { get; set; }
}
