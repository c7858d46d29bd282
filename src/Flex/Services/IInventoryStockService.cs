namespace Flex.Services;

/// <summary>
/// Read-side inventory queries backed by <c>InventoryQuantities</c> directly. Earlier work
/// removed the denormalized <c>ItemTemplate.Quantity</c> / <c>BaseItemQuantity</c>
/// columns and their <c>UpdateInventoryCountsAsync</c> /
/// <c>UpdateInventoryCountsBatchAsync</c> writers. Stock has ONE writer — the ledger —
/// so these predicates now live in one place: the service's
/// <c>InvQtyAvailPred(templateId)</c> is the single predicate form shared by the
/// materialized usage list and the Inventory/Locations datatable filters (checked by
/// the predicate-parity test).
/// </summary>
public interface IInventoryStockService
{
    /// <summary>
    /// Whether the organization has opted into allowing negative stock. ONE implementation:
    /// the <c>DisableRestrictiveNegativeInventory</c> PropertyType lookup with its
    /// <c>CountItems</c> default, matching <see cref="InventoryAdjustmentService"/>'s
    /// internal read so the cached and uncached paths can never disagree.
    /// </summary>
    Task<bool> AllowsNegativeInventoryAsync(int organizationId);

    /// <summary>
    /// Oversold quantity per template: the overcommitted amount of Inventory-type
    /// TemplateUses where <c>TransactionType.Quantity</c> went negative.
    /// OrderNumber lives on the live job/order rows only,
    /// so those tables are consulted for membership.
    /// </summary>
    Task<Dictionary<int, int>> GetOversoldByTemplateAsync(int organizationId, IEnumerable<int> templateIds);

    /// <summary>
    /// batched property maps per template, replacing per-template
    /// <c>ItemService.GetCategoryPathFromPropertyMap</c> calls. Each applicable
    /// PropertyType contributes its resolved value: ItemLevel property ?? the template's
    /// item property ?? the type's own default value. Template must already be loaded with
    /// its PropertyDefinitions and ItemPropertyValues. The caller applies the exclusion
    /// rules (`:` override on its name set, preformatted `_`-names).
    /// </summary>
    Task<Dictionary<int, Dictionary<string, string>>> GetTemplatePropertyMapsAsync(
        IEnumerable<int> templateIds);
}
