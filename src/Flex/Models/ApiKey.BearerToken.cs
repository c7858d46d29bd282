using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// A bearer token that authenticates requests to /api/v1 as one organization. The database only
/// ever sees the SHA-256 of the secret; the raw key is shown once at creation (ApiKeyService.CreateAsync)
/// and the Prefix is what identifies a row in request logs and lets the admin UI show "flx_live_..."
/// without needing the secret again.
/// </summary>
public class ApiKey : ISyncable
{
    /// <summary>
    /// Marker embedded in every generated key; reused by the API-key authentication handler and the
    /// "Authorization: ApiKey" detection heuristic (see Program.cs), so changing it invalidates every
    /// issued key - it is effectively a token-format version.
    /// </summary>
    public const string KeyMarker = "flx_live_";
    /// <summary>
    /// Number of random characters after KeyMarker in a generated key.
    /// </summary>
    public const int RandomLength = 32;
    /// <summary>
    /// Worked: 9 characters of "flx_live_" plus 8 random characters gives 17; change this together
    /// with KeyMarker's length.
    /// </summary>
    public const int PrefixLength = 17; // "flx_live_" + 8 chars of the random part = 17

    public int Id { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// First 17 characters of the key ("flx_live_" + 8 random chars) - long enough to be unique, short
    /// enough to display and index. This doubles as the O(1) lookup key in ApiKeyService.TryAuthenticateAsync,
    /// so a request never has to scan every stored hash to find a candidate.
    /// </summary>
    [Required]
    [StringLength(32)]
    public string Prefix { get; set; } = string.Empty;

    /// <summary>SHA-256 of the full raw key, hex (lowercase). The raw key is never stored or recoverable.</summary>
    [Required]
    [StringLength(400)]
    public string KeyHash { get; set; } = string.Empty;

    /// <summary>
    /// Fixed-vocabulary capability strings (one per endpoint) stored as a JSON array, e.g.
    /// ["jobs.read","jobs.write"]. See ApiKeyPermissions for the canonical vocabulary; treat an absent
    /// permission as denied. Permissions are fixed at key creation - create a new key to change them.
    /// </summary>
    public string PermissionsJson { get; set; } = "[]";

    /// <summary>
    /// Computed from PermissionsJson and not a column; every read deserializes again and returns a
    /// fresh list, so adding to the result without assigning it back is lost.
    /// </summary>
    [NotMapped]
    public List<string> Permissions
    {
        get
        {
            // Null or empty JSON reads as no permissions, which means every check is denied.
            if (string.IsNullOrEmpty(PermissionsJson)) return new List<string>();
            try
            {
                // A JSON literal null deserializes to null and is turned into an empty list.
                return JsonSerializer.Deserialize<List<string>>(PermissionsJson) ?? new List<string>();
            }
            catch
            {
                // Malformed JSON also yields no permissions instead of throwing, so a corrupt row
                // fails closed.
                return new List<string>();
            }
        }
        // Assigning null stores "[]" rather than a null column.
        set => PermissionsJson = JsonSerializer.Serialize(value ?? new List<string>());
    }

    [StringLength(450)]
    public string? CreatedByUserId { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }

    /// <summary>Per-key requests-per-minute override; null uses the global default from configuration.</summary>
    public int? RateLimitPerMinute { get; set; }

    /// <summary>
    /// Revocation is just a timestamp being present; it is not stored as a separate flag.
    /// </summary>
    [NotMapped]
    public bool IsRevoked => RevokedUtc.HasValue;

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "Jobs.Read" does not grant "jobs.read".
    /// </summary>
    public bool HasPermission(string permission) => Permissions.Contains(permission);
}
