using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public sealed partial class TransferWorkflowService : ITransferWorkflowService
    {
        public async Task<(List<int> Ids, string? Error)> ClaimStandaloneUnitsAsync(int organizationId, int sourceLocationId, List<StandaloneTransferLine> lines, Dictionary<int, string> templates, CancellationToken ct)
        {
            var requested = lines.GroupBy(l => l.ItemId).Select(g => (TemplateId: g.Key, Qty: g.Sum(l => l.Quantity))).ToList();
            var templateIds = requested.Select(w => w.TemplateId).ToList();

            // Everything already committed to an open transfer stays off the table — covers units already under workflow and units another open
            // order has claimed but not yet shipped, so two orders can't hand out the same unit.
            var closed = new[] { TransferStatus.Completed, TransferStatus.Cancelled, TransferStatus.Failed };
            var active = await _db.LocationTransferItems
                .Where(ti => ti.Transfer.OrganizationId == organizationId && !closed.Contains(ti.Transfer.Status))
                // grouped legs expand into every unit in GroupedItemIds, so a claimed bundle is never handed out again
                .Where(ti => (ti.ItemTemplateId != null && templateIds.Contains(ti.ItemTemplateId.Value)) || (ti.Item != null && ti.Item.TemplateId != null && templateIds.Contains(ti.Item.TemplateId.Value)))
                .Select(ti => new { ti.ItemId, ti.GroupedItemIds })
                .ToListAsync(ct);
            var claimed = active.SelectMany(l => StockTransferLines.ItemIds(new LocationTransferItem { ItemId = l.ItemId, GroupedItemIds = l.GroupedItemIds })).ToHashSet();
            var sourceName = await _db.Locations.Where(l => l.Id == sourceLocationId).Select(l => l.Name).FirstOrDefaultAsync(ct);

            var itemIds = new List<int>();
            foreach (var (templateId, neededQty) in requested)
            {
                var candidates = await _db.Items
                    .Where(i => i.TemplateId == templateId && i.OrganizationId == organizationId && i.LocationId == sourceLocationId
                                && !i.IsDeleted && !i.IsInTransit && i.ActiveTransferId == null && i.BundleId == null)
                    .OrderBy(i => i.UnitsConsumed)
                    .ThenBy(i => i.CreatedAt)
                    .ThenBy(i => i.Id)
                    .Select(i => i.Id)
                    .ToListAsync(ct);
                var picked = candidates.Where(id => !claimed.Contains(id)).Take(neededQty).ToList();
                if (picked.Count < neededQty)
                    return (itemIds, $"Only {picked.Count} unit(s) of '{templates[templateId]}' are available at '{sourceName}' ({neededQty} requested). Units in a bundle, in transit or on another open transfer do not count.");
                itemIds.AddRange(picked);
            }

            return (itemIds, null);
        }
    }
}
