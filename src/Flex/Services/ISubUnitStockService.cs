using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Parent/child sub-unit stock service.
///
/// A child item-template is linked by a <see cref="SubUnit"/> config row to a PARENT item-template and
/// a unit name. Its available units are derived from the PARENT's on-hand quantity.
/// </summary>
public interface ISubUnitStockService
{
    // ------------------------------------------------------------------
    // READ side
    // ------------------------------------------------------------------

    /// <summary>The sub-unit config + derived availability for a child template (null if not a sub-unit config).</summary>
    Task<SubUnitInfo?> GetInfoForChildAsync(int childTemplateId);

    /// <summary>How many live child configs point at a PARENT template, and their derived availability.</summary>
    Task<SubUnitInfo> GetInfoForParentAsync(int parentTemplateId);

    /// <summary>Batch ergonomic — get sub-unit info for many child templates in a single query.</summary>
    Task<Dictionary<int, SubUnitInfo>> GetInfoForChildrenAsync(IEnumerable<int> templateIds);

    /// <summary>Batch ergonomic — get sub-unit info for many PARENT templates in a single query.</summary>
    Task<Dictionary<int, SubUnitInfo>> GetInfoForParentsAsync(IEnumerable<int> templateIds);

    /// <summary>Child-template ids that carry a sub-unit config in the organization.</summary>
    Task<HashSet<int>> GetChildTemplateIdsAsync(int organizationId);

    /// <summary>
    /// Derived available units for a child template, optionally limited to the parent's on-hand
    /// at the given locations.
    /// </summary>
    Task<int> GetAvailableUnitsAsync(int childTemplateId, IEnumerable<int>? locationIds = null);

    /// <summary>On-hand quantity of each PARENT template, optionally limited to the given locations.</summary>
    Task<Dictionary<int, decimal>> GetParentOnHandAsync(IEnumerable<int> parentTemplateIds, IEnumerable<int>? locationIds = null);

    /// <summary>Parent on-hand broken out per location.</summary>
    Task<Dictionary<int, decimal>> GetParentOnHandByLocationAsync(int parentTemplateId);

    // ------------------------------------------------------------------
    // WRITE side
    // ------------------------------------------------------------------

    /// <summary>
    /// Draw <paramref name="units"/> child units from the parent's stock, preferring the given
    /// parent locations first.
    /// </summary>
    Task<SubUnitDrawResult> DrawUnitsAsync(int childTemplateId, int units, IEnumerable<int> preferredLocationIds, string? consumptionNote);

    /// <summary>
    /// Return units of a transfer line back to the parent. Returns the units actually restored.
    /// </summary>
    Task<int> ReturnUnitsAsync(LocationTransferItem line, int units);

    /// <summary>
    /// Fulfil the sub-unit lines of a transfer by drawing from their parents' stock.
    /// Returns the number of units drawn.
    /// </summary>
    Task<int> FulfillSubUnitLinesAsync(LocationTransferLog transfer, string? consumptionNote);

    /// <summary>Default name for a child template built from its parent's name and the unit name.</summary>
    string DefaultChildName(string parentName, string unitName);
}
