/*
 * Populates the multi-item transfer model from the posted form. Selected values prefixed with
 * bundle_ are read as bundle IDs, and each bundle is expanded into its non-deleted items at the
 * source location. Other positive integers are read as item IDs. Those items are loaded only when
 * no bundle supplied any items. Each entry's quantity then comes from the raw quantities map, or
 * stays at 1.
 */
using Flex.Controllers;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        private async Task PopulateMultiItemTransferViewModelAsync(MultiItemTransferViewModel vm)
        {
            // Null lists are replaced so the adds and Any checks below cannot throw; any existing
            // entries are kept and appended to.
            if (vm.Items == null)
                vm.Items = new List<TransferItemViewModel>();
            if (vm.SelectedItemIds == null)
                vm.SelectedItemIds = new List<int>();

            // Check for bundle IDs in form keys
            var bundleIds = new List<int>();

            // Prefix matching also picks up indexed keys such as SelectedItemIds[0].
            foreach (var key in Request.Form.Keys.Where(k => k.StartsWith("SelectedItemIds")))
            {
                foreach (var value in Request.Form[key])
                if (value.StartsWith("bundle_", StringComparison.OrdinalIgnoreCase))
                {
                    // Seven is the length of the bundle_ prefix, so "bundle_12" yields 12;
                    // "bundle_x" is dropped silently.
                    if (int.TryParse(value.Substring(7), out int bundleId))
                    {
                        bundleIds.Add(bundleId);
                    }
                }
                else if (int.TryParse(value, out int itemId) && itemId > 0)
                {
                    // Only positive integers count, so "0", "-3" or text are ignored.
                    vm.SelectedItemIds.Add(itemId);
                }
            }

            // Load bundles
            if (bundleIds.Any())
            {
                // A requested bundle that is inactive, deleted or held at another location adds no
                // items.
                var bundles = await _context.Bundles
                    .Include(b => b.Items)
                       .ThenInclude(i => i.Categories)
                    .Include(b => b.Location)
                    .Where(b => bundleIds.Contains(b.Id) && b.IsActive && !b.IsDeleted && b.LocationId == vm.SourceLocationId)
                    .ToListAsync();

                foreach (var bundle in bundles)
                {
                    var items = bundle.Items.Where(i => !i.IsDeleted);

                    foreach (var item in items)
                    {
                        // Each bundle item gets the bundle's location path, is tagged with the
                        // bundle ID and starts at quantity 1.
                        vm.Items.Add(new TransferItemViewModel
                        {
                            ItemId = item.Id,
                            ItemName = item.Name,
                            CategoryName = item.Categories?.FirstOrDefault()?.Name ?? "No Category",
                            LocationPath = bundle.Location != null ? await _locationPathHelper.GetFullPathAsync(bundle.Location, null) : "No location",
                            IsBundle = true,
                            BundleId = bundle.Id,
                            Quantity = 1
                        });
                        // Once a bundle adds an item, vm.Items is non-empty, so the
                        // individual-item load below is skipped.
                        vm.SelectedItemIds.Add(item.Id);
                    }
                }
            }

            // Load items if we have item IDs and no items were loaded from bundles
            if (vm.SelectedItemIds.Any() && !vm.Items.Any())
            {
                // Deleted items and items already on an active transfer are filtered out, so fewer
                // items may appear than were selected.
                var items = await _context.Items
                    .Include(i => i.Location)
                    .Include(i => i.Categories)
                    .Include(i => i.Template)
                    .Where(i => vm.SelectedItemIds.Contains(i.Id) && !i.IsDeleted && i.ActiveTransferId == null)
                    .ToListAsync();

                foreach (var item in items)
                {
                    vm.Items.Add(new TransferItemViewModel
                    {
                        ItemId = item.Id,
                        ItemName = item.Name,
                        CategoryName = item.Categories?.FirstOrDefault()?.Name ?? "No Category",
                        LocationPath = item.Location != null ? await _locationPathHelper.GetFullPathAsync(item.Location, null) : "No location",
                        TemplateId = item.TemplateId,
                        TemplateName = item.Template?.Name ?? "No Template",
                        Quantity = 1
                    });
                }
            }

            // Set quantities from raw quantities dictionary
            foreach (var item in vm.Items)
            {
                // Keys look like item_{id}. For item 5 with "item_5" mapped to "3", Quantity
                // becomes 3. A missing map or key, a non-number, or a value of 0 or less leaves
                // the quantity at 1.
                if (vm.RawQuantities?.TryGetValue($"item_{item.ItemId}", out var rawQuantity) == true
                    && int.TryParse(rawQuantity, out var quantity)
                    && quantity > 0)
                {
                    item.Quantity = quantity;
                }
            }
        }
    }
}
