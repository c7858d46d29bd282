/*
 * Fills a multi-item transfer view model with what its view needs and returns that view, limiting
 * every query to the current user's organization. Job or sales order details go into ViewBag
 * flags, active locations are renamed with their full path, and transfer templates and kits are
 * listed by name. Items already on the model get their template id and name filled in. The nested
 * classes hold per-item selection state and the request bodies for adding items to a transfer,
 * either by item id or by template and quantity.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// The only return is View(vm), so in this code the nullable result is never null.
    /// </summary>
    private async Task<IActionResult?> LoadTransferViewModelDataAsync(MultiItemTransferViewModel vm, ApplicationUser user)
    {
        // Load job or sales order info for display
        if (vm.JobId.HasValue)
        {
            // Matching on OrganizationId as well as the id means a job from another organization
            // is not found, and the job ViewBag entries stay unset.
            var job = await _context.Jobs
                .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .FirstOrDefaultAsync(j => j.Id == vm.JobId && j.OrganizationId == user.OrganizationId);
            if (job != null)
            {
                ViewBag.IsJobTransfer = true;
                ViewBag.JobId = job.Id;
                ViewBag.JobNumber = job.JobNumber;
                ViewBag.JobStatus = job.Status;
            }
        }
        // This check is separate from the job check, so a model carrying both ids can set both the
        // job and the sales order entries.
        if (vm.SalesOrderId.HasValue)
        {
            var salesOrder = await _context.SalesOrders
                .Include(s => s.Items).ThenInclude(i => i.ItemTemplate)
                .FirstOrDefaultAsync(s => s.Id == vm.SalesOrderId && s.OrganizationId == user.OrganizationId);
            if (salesOrder != null)
            {
                ViewBag.IsSalesOrderTransfer = true;
                ViewBag.SalesOrderId = salesOrder.Id;
                ViewBag.SalesOrderNumber = salesOrder.OrderNumber;
            }
        }

        // Load available locations with full paths (only Active locations can be transfer destinations)
        var locationsData = await _context.Locations
            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
            .OrderBy(l => l.Name)
            .ToListAsync();

        // New Location objects carry the full path as Name, so the Name of each loaded entity
        // stays unchanged.
        var locationsWithPaths = new List<Location>();
        foreach (var loc in locationsData)
        {
            locationsWithPaths.Add(new Location
            {
                Id = loc.Id,
                OrganizationId = loc.OrganizationId,
                Name = await _locationPathHelper.GetFullPathAsync(loc, null),
                ParentLocationId = loc.ParentLocationId,
                LocationTypeId = loc.LocationTypeId,
                Status = loc.Status
            });
        }
        // The list is sorted again because the query sorted by short name, and the order can
        // change once names become full paths.
        vm.AvailableLocations = locationsWithPaths.OrderBy(l => l.Name).ToList();

        // Load templates sorted by name
        vm.AvailableTemplates = await _context.TransferTemplates
            .Where(t => t.OrganizationId == user.OrganizationId)
            .OrderBy(t => t.Name)
            .ToListAsync();

        // Load kits sorted by name
        vm.AvailableKits = await _context.Kits
            .Where(k => k.OrganizationId == user.OrganizationId)
            .OrderBy(k => k.Name)
            .ToListAsync();

        // Enrich items with template names
        if (vm.Items?.Any() == true)
        {
            // One query loads every referenced item, and ids outside the user's organization come
            // back with no match.
            var itemIds = vm.Items.Select(i => i.ItemId).ToList();
            var items = await _context.Items
                .Include(i => i.Template)
                .Where(i => itemIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId)
                .ToListAsync();

            foreach (var ti in vm.Items)
            {
                var item = items.FirstOrDefault(i => i.Id == ti.ItemId);
                // Items that are not found keep whatever TemplateId and TemplateName they already
                // had.
                if (item != null)
                {
                    ti.TemplateId = item.TemplateId;
                    // Items without a template get the label "No Template" instead of a null name.
                    ti.TemplateName = item.Template?.Name ?? "No Template";
                }
            }
        }

        return View(vm);
    }

    /// <summary>
    /// Internal class to track which items are selected per template
    /// </summary>
    private class ItemSelection
    {
        /// <summary>
        /// The null! initializer only silences the nullable warning, so whoever creates a selection
        /// must set Item before reading it.
        /// </summary>
        public Item Item { get; set; } = null!;
        public int QuantityToUse { get; set; }
        public string? Reason { get; set; }
        public bool IsBreakingBundle { get; set; }
    }

    /// <summary>
    /// Request model for adding specific items to a transfer
    /// </summary>
    public class AddItemsToTransferRequest
    {
        public int TransferId { get; set; }
        public int SalesOrderId { get; set; }
        /// <summary>
        /// The list starts out empty, so a body that leaves out ItemIds gives an empty list rather
        /// than null.
        /// </summary>
        public List<int> ItemIds { get; set; } = new();
    }

    /// <summary>
    /// Request model for adding bulk items by template
    /// </summary>
    public class AddTemplateItemsRequest
    {
        public int TransferId { get; set; }
        public int SalesOrderId { get; set; }
        /// <summary>
        /// The list starts out empty, so a missing TemplateItems gives an empty list rather than
        /// null.
        /// </summary>
        public List<TemplateItemRequest> TemplateItems { get; set; } = new();
    }

    /// <summary>
    /// Template and quantity for bulk item addition
    /// </summary>
    public class TemplateItemRequest
    {
        public int TemplateId { get; set; }
        public int Quantity { get; set; }
    }
}
