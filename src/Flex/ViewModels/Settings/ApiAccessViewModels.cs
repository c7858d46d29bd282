using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Settings;

/// <summary>
/// Filter bar for the API activity feed. Dates are normalized to daily boundaries by
/// <see cref="ToQuery"/> — the To date inclusively covers its whole day. Status is the bucket's
/// lower bound (2/3/4/5); any other value means "all".
/// </summary>
public class ApiActivityFilterViewModel
{
    public int? KeyId { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    public int? Status { get; set; }

    public string? Search { get; set; }

    /// <summary>
    /// Id cursor for paging. With NewestFirst, the next page holds entries older than this id.
    /// </summary>
    public long? After { get; set; }

    /// <summary>
    /// Time of day is dropped from both dates. From becomes 00:00 UTC of its day. To of day D
    /// becomes 00:00 UTC of D+1, so all of D is covered. SpecifyKind relabels the value and does no
    /// time-zone conversion. Status 1 or 6 maps to null, meaning all.
    /// </summary>
    public ApiActivityQuery ToQuery(int limit) => new()
    {
        ApiKeyId = KeyId,
        FromUtc = From is null ? null : DateTime.SpecifyKind(From.Value.Date, DateTimeKind.Utc),
        ToUtc = To is null ? null : DateTime.SpecifyKind(To.Value.Date.AddDays(1), DateTimeKind.Utc),
        StatusClass = Status is >= 2 and <= 5 ? Status : null,
        Search = Search,
        AfterId = After,
        Limit = limit,
        NewestFirst = true,
    };
}

public class ApiActivityViewModel
{
    public ApiActivityFilterViewModel Filter { get; set; } = new();

    public IReadOnlyList<ApiActivityKeyOption> Keys { get; set; } = Array.Empty<ApiActivityKeyOption>();

    public IReadOnlyList<ApiActivityEntry> Entries { get; set; } = Array.Empty<ApiActivityEntry>();

    /// <summary>Cursor for the next (older) page; null on the last page.</summary>
    public long? NextAfterId { get; set; }

    /// <summary>CSV export cap, shown next to the export control.</summary>
    public int MaxCsvRows { get; set; }

    public bool IsWebHosted { get; set; }
}

/// <summary>The day-count, never, keep and specific-date choices for extending or granting a key.</summary>
public static class ApiKeyExpiryPresets
{
    public const string Keep = "keep";
    public const string Never = "never";
    public const string Custom = "custom";

    public static readonly IReadOnlyList<(string Value, string Label)> Days =
    [
        ("30", "30 days"), ("60", "60 days"), ("90", "90 days"), ("180", "180 days"), ("365", "1 year"),
    ];

    /// <summary>
    /// New expiry from a preset token ("30"/…/"365" days from now, "never", "keep", "custom" + a
    /// specific date). <c>keep</c> leaves the current instant untouched;
    /// <c>custom</c> is the chosen date at the end of its day (UTC).
    /// Returns true when the preset is recognized; <paramref name="error"/> explains a rejection.
    /// </summary>
    public static bool TryResolve(string? preset, DateTime? customDate, DateTime? current, DateTime utcNow,
        out DateTime? expiresUtc, out string? error)
    {
        expiresUtc = null;
        error = null;
        // A null preset means never. Matching trims and ignores case.
        switch ((preset ?? "never").Trim().ToLowerInvariant())
        {
            case "never":
                return true;
            case "keep":
                // Keep returns current unchanged, and that can be null when the key has no expiry.
                expiresUtc = current;
                return true;
            case "custom":
                if (customDate is null)
                {
                    error = "Pick the date the key expires.";
                    return false;
                }
                // Day D resolves to 00:00 UTC on D+1, so the key stays valid through the whole
                // chosen day.
                expiresUtc = DateTime.SpecifyKind(customDate.Value.Date.AddDays(1), DateTimeKind.Utc);
                return true;
            default:
                // This compares against the trimmed token in its original case. preset is non-null
                // here, since null mapped to "never".
                var match = Days.FirstOrDefault(d => d.Value == preset!.Trim());
                if (match.Value is null || !int.TryParse(match.Value, out var days))
                {
                    error = "Choose when the key expires.";
                    return false;
                }
                // Counts from utcNow, not from the current expiry. "90" gives utcNow plus 90 days
                // even when the key still had time left.
                expiresUtc = utcNow.AddDays(days);
                return true;
        }
    }
}

public class EditApiKeyViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Prefix { get; set; } = "";
    public DateTime? CurrentExpiresUtc { get; set; }

    // keep | never | 30 | 60 | 90 | 180 | 365 | custom. "keep" is the default.
    public string ExpiryPreset { get; set; } = "keep";

    // The specific-date option, and the key's IP allow-list.
    [DataType(DataType.Date)]
    public DateTime? ExpiresOn { get; set; }

    /// <summary>
    /// Free-text allow-list, capped at 4000 characters.
    /// </summary>
    [StringLength(4000)]
    [Display(Name = "Allowed IP addresses")]
    public string? AllowedIpRanges { get; set; }
}

/// <summary>Shared expiry and allow-list fields on create and edit.</summary>
public class ApiKeyRestrictionFieldsModel
{
    /// <summary>
    /// Defaults to never, unlike EditApiKeyViewModel, which starts at keep.
    /// </summary>
    public string ExpiryPreset { get; set; } = "never";
    public DateTime? ExpiresOn { get; set; }
    public string? AllowedIpRanges { get; set; }
    public bool AllowKeep { get; set; }
    public DateTime? CurrentExpiresUtc { get; set; }
    public string? ExpiresOnError { get; set; }
    public string? AllowedIpRangesError { get; set; }
}
