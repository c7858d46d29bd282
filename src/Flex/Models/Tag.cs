using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A descriptive label from an organization's tag pool, applied to customers and jobs through
/// CustomerTag and JobTag. Names are unique per organization by NormalizedName.
/// </summary>
public class Tag : ISyncable
{
    public const int MaxNameLength = 50;

    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(MaxNameLength)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Upper-cased Name for case-insensitive lookups; see <see cref="Normalize"/>.
    /// </summary>
    [Required]
    [StringLength(MaxNameLength)]
    public string NormalizedName { get; set; } = string.Empty;

    /// <summary>
    /// "#rrggbb", or null for no color.
    /// </summary>
    [StringLength(7)]
    public string? ColorHex { get; set; }

    /// <summary>
    /// An inactive tag stays on what already carries it but cannot be newly applied.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }

    [StringLength(256)]
    public string? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>Clean, then uppercase: " vip " and "VIP" normalize alike.</summary>
    public static string Normalize(string? name) => CleanName(name).ToUpperInvariant();

    /// <summary>
    /// Trimmed with interior whitespace collapsed, case kept as typed. Empty when nothing remains.
    /// </summary>
    public static string CleanName(string? name) =>
        string.Join(' ', (name ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
