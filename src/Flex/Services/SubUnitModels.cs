using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex.Services;

/// <summary>
/// Sub-unit settings taken from the subUnit: field of extended item metadata.
/// </summary>
public record SubUnitInfo(
    int ParentTemplateId,
    Guid ParentSyncId,
    string? ParentName,
    bool SellByUnits,
    int UnitsPerParent,
    string? UnitName,
    int ChildTemplateId,
    string? ChildName,
    int OrganizationId);

/// <summary>
/// Draw entry for a specific child item during a sale.
/// Stored in the subUnitDraws format: { "i": "<itemGuid>", "u": <units> }.
/// </summary>
public class SubUnitDraw
{
    /// <summary>
    /// The short "i" key is part of the stored subUnitDraws format, so renaming it breaks reading
    /// draws already saved.
    /// </summary>
    [JsonPropertyName("i")]
    public Guid ItemSyncId { set; get; }

    /// <summary>
    /// Units is a count of sub-units, not parent items.
    /// </summary>
    [JsonPropertyName("u")]
    public int Units { set; get; }

    // Not serialized
    [JsonIgnore]
    public int ItemId { set; get; }

    /// <summary>
    /// Null when no location applies; like ItemId, it is rebuilt at runtime rather than read from
    /// stored draws.
    /// </summary>
    [JsonIgnore]
    public int? LocationId { set; get; }
}

/// <summary>
/// Result of a subunit draw operation.
/// </summary>
public class SubUnitDrawResult
{
    /// <summary>Total units drawn across all consumed items</summary>
    public int UnitsDrawn => Draws.Sum(d => d.Units);

    /// <summary>Units short (0 if fully covered)</summary>
    public int Shortfall { set; get; }

    /// <summary>Child item IDs consumed</summary>
    public List<int> ConsumedItemIds { get; } = [];

    /// <summary>Ordered draw list for storage in subUnitDraws field</summary>
    public List<SubUnitDraw> Draws { get; } = [];
}
