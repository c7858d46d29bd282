using System.Threading.Channels;
using Flex.Helpers;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Gets available items for a given template from the source locations and their children,
        /// filtering out deleted items, items in active transfers and excluded items.
        /// Returns at most the requested quantity.
        /// </summary>
        #region Methods

        private async Task<List<Item>> GetAvailableItemsForTemplate(
            int templateId,
            List<int> excludedItemIds,
            int? primaryLocationId,
            List<int> sourceLocationIds,
            int quantity)
        {
            // Collect source location IDs and all their children
            var allLocationIds = new List<int>();
            // If one source location lies under another, its IDs are added twice; the Contains
            // filter below ignores the repeats.
            foreach (var locId in sourceLocationIds)
            {
                var childIds = await GetAllChildLocationIds(locId);
                allLocationIds.AddRange(childIds);
            }

            // Get all available items of the template in those locations
            var allItems = await _context.Items
                .Include(i => i.Bundle)
                .Where(i => i.TemplateId == templateId
                    && allLocationIds.Contains(i.LocationId ?? 0)
                    && !i.IsDeleted
                    && i.ActiveTransferId == null
                    && !excludedItemIds.Contains(i.Id))
                .ToListAsync();

            // Returning early skips the bundle query when nothing matches.
            if (!allItems.Any())
                return new List<Item>();

            // Get bundle IDs of excluded items that are already part of a transfer
            var partialBundleIds = await _context.LocationTransferItems
                .Where(ti => ti.ItemId.HasValue && excludedItemIds.Contains(ti.ItemId.Value))
                .Join(_context.Items, ti => ti.ItemId.Value, i => i.Id,
                    (ti, i) => new { ti, i })
                .Where(x => x.i.BundleId != null)
                .Select(x => x.i.BundleId)
                .Distinct()
                .ToListAsync();

            // Sort keys apply in order, so an earlier key always wins. For example, a bundled item
            // in the primary location comes before an unbundled item elsewhere. Sorting by Id last
            // makes the order the same for the same data.
            var ordered = allItems
                .OrderBy(i => i.LocationId == primaryLocationId ? 0 : 1) // primary location first
                .ThenBy(i => sourceLocationIds.Contains(i.LocationId ?? 0) ? 0 : 1) // source locations before their children
                .ThenBy(i => i.BundleId.HasValue && partialBundleIds.Contains(i.BundleId) ? 0 : 1) // partial bundles first
                .ThenBy(i => i.BundleId.HasValue ? 1 : 0) // unbundled first
                .ThenBy(i => i.Id)
                .ToList();

            // A quantity of zero or less gives an empty list. A quantity above the number found
            // gives every match and no error.
            return ordered.Take(quantity).ToList();
        }

        #endregion Methods

    }
}
