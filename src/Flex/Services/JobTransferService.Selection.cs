using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class JobTransferService : IJobTransferService
{
    /// <summary>
    /// Chooses up to <paramref name="quantity"/> units of the job line's template to send: the line's
    /// preferred items first, then units at its preferred source locations, then the oldest units in
    /// the warehouses. Excluded, deleted, in-transit and bundled units are never chosen.
    /// </summary>
    private async Task<List<SelectedItem>> FindItemsForJobItemAsync(
        JobItem jobItem, int quantity, HashSet<int> excludedItemIds, int organizationId)
    {
        if (quantity <= 0) return new List<SelectedItem>();

        var warehouseLocationIds = await GetWarehouseLocationIdsAsync(organizationId);
        var preferredItemIds = ParseIntListJson(jobItem.PreferredItemIds) ?? new List<int>();
        var preferredLocationIds = ParseIntListJson(jobItem.PreferredSourceLocationIds) ?? new List<int>();

        var candidates = await _context.Items.AsNoTracking()
            .Where(i => i.OrganizationId == organizationId
                        && i.TemplateId == jobItem.ItemTemplateId
                        && !i.IsDeleted && !i.IsInTransit && i.BundleId == null
                        && i.LocationId.HasValue
                        && (warehouseLocationIds.Contains(i.LocationId.Value) || preferredItemIds.Contains(i.Id)))
            .Select(i => new { i.Id, i.TemplateId, i.LocationId, i.CreatedAt })
            .ToListAsync();

        return candidates
            .Where(c => !excludedItemIds.Contains(c.Id))
            .OrderByDescending(c => preferredItemIds.Contains(c.Id))
            .ThenByDescending(c => preferredLocationIds.Contains(c.LocationId!.Value))
            .ThenBy(c => c.CreatedAt)
            .ThenBy(c => c.Id)
            .Take(quantity)
            .Select(c => new SelectedItem(c.Id, c.TemplateId, c.LocationId))
            .ToList();
    }
}
