using Flex.Data;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The read-side stock queries of <see cref="IInventoryStockService"/> on this program's model:
/// the organization's negative-inventory setting, the units a transfer sent short ("oversold":
/// transfer lines with no unit behind them, made when the organization allows negative stock),
/// and each template's property values by name.
/// </summary>
public class InventoryStockService : IInventoryStockService
{
    private readonly ApplicationDbContext _context;

    public InventoryStockService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<bool> AllowsNegativeInventoryAsync(int organizationId) =>
        await _context.OrganizationSettings
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => s.AllowNegativeInventory)
            .FirstOrDefaultAsync();

    public async Task<Dictionary<int, int>> GetOversoldByTemplateAsync(int organizationId, IEnumerable<int> templateIds)
    {
        var ids = templateIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, int>();

        // A shortfall line carries a template and a quantity but no unit; misc items and sub-unit
        // draws are lines without a unit too, so they are left out. Cancelled and failed transfers
        // never happened, so their lines do not count.
        var rows = await _context.LocationTransferItems
            .Where(ti => ti.ItemId == null && ti.ItemTemplateId != null && ids.Contains(ti.ItemTemplateId.Value)
                && ti.SubUnitDrawsJson == null
                && !ti.ItemTemplate.IsMiscItem
                && ti.Transfer.OrganizationId == organizationId
                && ti.Transfer.Status != Models.TransferStatus.Cancelled
                && ti.Transfer.Status != Models.TransferStatus.Failed)
            .GroupBy(ti => ti.ItemTemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Quantity = g.Sum(ti => ti.Quantity - ti.QuantityReturned) })
            .ToListAsync();
        return rows.Where(r => r.Quantity > 0).ToDictionary(r => r.TemplateId, r => r.Quantity);
    }

    public async Task<Dictionary<int, Dictionary<string, string>>> GetTemplatePropertyMapsAsync(IEnumerable<int> templateIds)
    {
        var ids = templateIds.Distinct().ToList();
        var rows = await _context.ItemTemplateProperties
            .Where(p => ids.Contains(p.ItemTemplateId) && p.PropertyName != null)
            .Select(p => new { p.ItemTemplateId, p.PropertyName, p.PropertyValue })
            .ToListAsync();
        return rows.GroupBy(r => r.ItemTemplateId).ToDictionary(
            g => g.Key,
            g => g.GroupBy(r => r.PropertyName, StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(p => p.Key, p => p.First().PropertyValue ?? string.Empty, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when an item's property differs from its template: a local property, one the template
    /// lacks, or a value other than the template's. The "_baseline" marker is never a customization.
    /// </summary>
    public static bool IsCustomization(Models.ItemProperty property, IReadOnlyDictionary<string, string>? templateProps)
    {
        if (string.Equals(property.PropertyName, "_baseline", StringComparison.OrdinalIgnoreCase)) return false;
        return property.IsLocalProperty || templateProps == null
            || !templateProps.TryGetValue(property.PropertyName, out var templateValue)
            || !string.Equals(templateValue, property.PropertyValue ?? string.Empty, StringComparison.Ordinal);
    }
}
