using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    // AJAX: Search for available items to add to transfer
    [HttpGet]
    public async Task<IActionResult> SearchAvailableItemsForTransfer(int transferId, int salesOrderId, string? searchTerm)
    {
        // Any failure ends in the generic error response below.
        try
        {
            // Every lookup below is scoped to this user's OrganizationId, so a missing user must
            // stop here.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not authenticated" });
            }

            // Verify transfer exists and belongs to organization
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);
            
            // A transfer from another organization looks the same as a missing one, so the caller
            // cannot tell them apart.
            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }

            // Verify sales order belongs to organization and get source locations
            var salesOrder = await _context.SalesOrders
                .Include(so => so.SourceLocations)
                .Include(so => so.Items)
                    .ThenInclude(soi => soi.ItemTemplate)
                .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == user.OrganizationId);
            
            // The sales order is checked against the same organization as the transfer, but
            // nothing here checks that the transfer belongs to this order.
            if (salesOrder == null)
            {
                return Json(new { success = false, message = "Sales order not found" });
            }

            // Get all source location IDs and their descendants
            var sourceLocationIds = salesOrder.SourceLocations.Select(sl => sl.LocationId).ToList();
            // If the order has no source locations this stays empty, the item query matches
            // nothing, and the result is an empty list.
            var allLocationIds = new List<int>();
            foreach (var locationId in sourceLocationIds)
            {
                // Each source location contributes itself and its children; overlapping sources
                // can add the same id twice, which only repeats an entry in the Contains list.
                var descendantIds = await GetAllChildLocationIds(locationId);
                allLocationIds.AddRange(descendantIds);
            }

            // Get items already in this transfer to exclude them
            var itemsInTransfer = transfer.TransferItems.Select(ti => ti.ItemId).ToList();

            // Search for available items in source locations
            var availableItems = await _context.Items
                .Include(i => i.Template)
                .Include(i => i.Bundle)
                    .ThenInclude(b => b.BundleTemplate)
                        .ThenInclude(bt => bt.Items)
                .Where(i => allLocationIds.Contains(i.LocationId ?? 0) &&
                           !i.IsDeleted &&
                           i.ActiveTransferId == null &&
                           !itemsInTransfer.Contains(i.Id) &&
                           i.TemplateId != null)
                .ToListAsync();

            // Group available items by ItemTemplate first
            var availableTemplatesGrouped = availableItems
                .GroupBy(i => new { TemplateId = i.TemplateId!.Value, TemplateName = i.Template?.Name ?? "Unknown" })
                .Select(g => {
                    // Count total individual items: if item has bundle, count actual bundle contents; otherwise 1
                    int totalIndividualItems = 0;
                    foreach (var item in g)
                    {
                        // A bundled item adds the quantity its bundle template lists for this
                        // item's own template, not 1; a bundle template with no matching line adds
                        // 0, so one bundle of 3 units plus 2 loose items gives 5.
                        if (item.Bundle?.BundleTemplate != null)
                        {
                            // Count actual items in bundle (accounting for the bundle's specific quantities)
                            totalIndividualItems += item.Bundle.BundleTemplate.Items
                                .Where(bi => bi.ItemTemplateId == g.Key.TemplateId)
                                .Sum(bi => bi.Quantity);
                        }
                        else
                        {
                            // Regular item (no bundle) - counts as 1
                            totalIndividualItems += 1;
                        }
                    }
                    
                    return new
                    {
                        TemplateId = g.Key.TemplateId,
                        TemplateName = g.Key.TemplateName,
                        AvailableCount = totalIndividualItems
                    };
                })
                .ToList();

            // Filter by search term (case-insensitive)
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Filtering happens after grouping and counting, on the template name; items with
                // a null Template are grouped as "Unknown" and match only terms found in that
                // word.
                var lowerSearchTerm = searchTerm.ToLower();
                availableTemplatesGrouped = availableTemplatesGrouped
                    .Where(t => t.TemplateName.ToLower().Contains(lowerSearchTerm))
                    .ToList();
            }

            // Load all existing SalesOrderItems for this sales order to avoid repeated queries
            // Use query instead of navigation property to ensure we have the latest data from the database
            var existingItems = (await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync())
                .GroupBy(soi => soi.ItemTemplateId)
                .ToDictionary(
                    g => g.Key,
                    g => new
                    {
                        QuantityOrdered = g.Sum(soi => soi.QuantityOrdered),
                        QuantityPicked = g.Sum(soi => soi.QuantityPicked)
                    }
                );

            // Build final result with quantity needed from sales order
            var result = new List<object>();
            
            foreach (var template in availableTemplatesGrouped)
            {
                // Counts transfer rows for this template, not bundle contents, so one transferred
                // bundle counts as 1 here.
                var inTransferCount = transfer.TransferItems.Count(ti => ti.ItemTemplateId == template.TemplateId);
                
                // Get sales order quantities for this template (using pre-loaded dictionary)
                int salesOrderQty = 0;
                int salesOrderPicked = 0;
                bool isInSalesOrder = false;
                
                // Templates that the order never asked for still appear, with zero quantities and
                // IsInSalesOrder false, so they can be added to the transfer anyway.
                if (existingItems.TryGetValue(template.TemplateId, out var soItem))
                {
                    // The casts drop any fractional part, e.g. 2.7 ordered becomes 2.
                    salesOrderQty = (int)soItem.QuantityOrdered;
                    salesOrderPicked = (int)soItem.QuantityPicked;
                    isInSalesOrder = true;
                }
                       
                // SalesOrderRemaining can be negative when more was picked than ordered;
                // AvailableForTransfer repeats AvailableCount.
                result.Add(new
                {
                    TemplateId = template.TemplateId,
                    TemplateName = template.TemplateName,
                    AvailableCount = template.AvailableCount,
                    SalesOrderQty = salesOrderQty,
                    SalesOrderPicked = salesOrderPicked,
                    SalesOrderRemaining = salesOrderQty - salesOrderPicked,
                    InTransferCount = inTransferCount,
                    AvailableForTransfer = template.AvailableCount,
                    IsInSalesOrder = isInSalesOrder
                });
            }

            return Json(new { success = true, templates = result });
        }
        catch (Exception ex)
        {
            // The exception goes only to the log; the client gets a fixed message with no details.
            _logger.LogError(ex, "Error searching for available items for transfer");
            return Json(new { success = false, message = "An error occurred while searching for items" });
        }
    }
}
