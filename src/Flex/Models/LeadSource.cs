using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// An organization's "how the lead came to us" list — the same kind of object as
/// <see cref="CustomerType"/> / <see cref="PaymentType"/>.
///
/// Distinct from <see cref="Lead.Source"/>, which stays a plain capture-channel string ("manual" or
/// a network name).
/// </summary>
public class LeadSource : ISyncable
{
    /// <summary>
    /// Shared by Name and NormalizedName. Normalize only drops whitespace and upper-cases per
    /// character, so its result is never longer than its input. For example, "  Over  the Phone "
    /// cleans to "Over the Phone" and normalizes to "OVER THE PHONE". Null or blank gives an empty
    /// string.
    /// </summary>
    public const int MaxNameLength = 100;

    public int Id { get; set; }
    public int OrganizationId { get; set; }
    [ForeignKey(nameof(OrganizationId))]
    public virtual Organization? Organization { get; set; }

    [Required]
    [StringLength(MaxNameLength)]
    public string Name { get; set; } = string.Empty;

    // ── Sync metadata ─────────────────────
    public int DisplayOrder { get; set; }
    /// <summary>
    /// IsDeleted is independent of IsActive, so a filter for live sources has to check both.
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Upper-cased name for case-insensitive duplicate checks. Display
    /// names keep their original case ("Over-the-Phone" displays as typed, normalizes to
    /// "OVER-THE-PHONE"), so the two never share a column.
    /// </summary>
    [Required]
    [StringLength(MaxNameLength)]
    public string NormalizedName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    [StringLength(256)]
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    public virtual ICollection<Customer> Customers { get; set; } = new List<Customer>();

    /// <summary>Trim, drop empty segments, and uppercase.</summary>
    public static string Normalize(string? name) => CleanName(name).ToUpperInvariant();

    /// <summary>
    /// The display-safe form of a submitted name: trimmed with interior whitespace collapsed, case
    /// kept as the user typed it ("Over-the-Phone" stays). Empty when nothing remains.
    /// </summary>
    public static string CleanName(string? name) =>
        string.Join(' ', (name ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
