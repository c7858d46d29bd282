/*
 * Supplies a sales order controller with dropdown data and a JSON endpoint that adds lines to an
 * existing order in one batch. PopulateViewBagForCreate fills the customer list for the create
 * form. BuildHierarchicalWarehouseList loads active, non-job-site locations and, with the
 * recursive AddChildWarehouseLocations, flattens them into a parent-then-children list carrying
 * indent levels and selection flags. AddItemsBatch checks the user and order, creates or merges a
 * line for each requested item, and saves. It then reloads the lines, recomputes order totals,
 * refreshes draft invoices and saves a second time.
 */
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Builds ViewBag.Customers, with model.CustomerId preselected when it matches an option.
        /// </summary>
        private async Task PopulateViewBagForCreate(CreateSalesOrderViewModel model)
        {
            // The OrganizationId claim must be present and numeric, or the parse throws.
            var organizationId = int.Parse(User.FindFirst("OrganizationId")?.Value!);

            // Only customers in the user's organization that are neither Difficult nor deleted are
            // listed, sorted by name, with Id as the option value and Name as its text.
            ViewBag.Customers = new SelectList(
                await _context.Customers
                    .Where(c => c.OrganizationId == organizationId &&
                               c.CustomerStatus != CustomerStatus.Difficult && // Only Customers and Prospects
                               !c.IsDeleted)
                    .OrderBy(c => c.Name)
                    .ToListAsync(),
                "Id", "Name", model.CustomerId);
        }


        // ========================================
        // Helper Method: Build Hierarchical Warehouse Location List
        // ========================================
        private async Task<List<WarehouseLocationViewModel>> BuildHierarchicalWarehouseList(
            int organizationId,
            List<int>? selectedIds = null)
        {
            // Get all warehouse locations
            // EXCLUDE: JobSite locations like Consignment (failsafe)
            var allLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Include(l => l.ParentLocation)
                .Where(l => l.OrganizationId == organizationId &&
                           l.Status == LocationStatus.Active &&
                           (l.LocationType == null || !l.LocationType.IsJobSite)) // Failsafe: exclude job sites even if database flag is wrong
                .OrderBy(l => l.ParentLocationId ?? 0)
                .ThenBy(l => l.Name)
                .ToListAsync();

            // Entries are appended in display order, so the view can render the list as it stands.
            var warehouseList = new List<WarehouseLocationViewModel>();

            // Build hierarchical list with parent first, then children indented
            var topLevel = allLocations.Where(l => l.ParentLocationId == null).ToList();
            // Records every location already emitted, so leftovers can be appended after the tree
            // walk.
            var processedIds = new HashSet<int>();

            // Top-level locations come out in Name order because the query sorts by Name within
            // each parent id.
            foreach (var parent in topLevel)
            {
                // With no selectedIds, nothing is marked selected.
                var isSelected = selectedIds?.Contains(parent.Id) ?? false;

                warehouseList.Add(new WarehouseLocationViewModel
                {
                    Id = parent.Id,
                    Name = parent.Name,
                    DisplayName = parent.Name,
                    IsSelected = isSelected,
                    Level = 0
                });
                // Marking the parent lets the leftover pass below skip it.
                processedIds.Add(parent.Id);

                // Add children
                AddChildWarehouseLocations(warehouseList, allLocations, parent.Id, parent.Name, 1, processedIds, selectedIds);
            }

            // Add any remaining locations that weren't processed (safety net for orphaned locations)
            var remaining = allLocations.Where(l => !processedIds.Contains(l.Id)).ToList();
            // Catches locations whose parent is not in the filtered set, such as a child of an
            // inactive or job-site parent. They are shown flat at level 0 with their plain name.
            foreach (var loc in remaining)
            {
                var isSelected = selectedIds?.Contains(loc.Id) ?? false;
                warehouseList.Add(new WarehouseLocationViewModel
                {
                    Id = loc.Id,
                    Name = loc.Name,
                    DisplayName = loc.Name,
                    IsSelected = isSelected,
                    Level = 0
                });
            }

            // The result holds each loaded location once when parent links form a tree.
            return warehouseList;
        }

        /// <summary>
        /// Walks depth first, emitting each child right after its parent. parentName is passed down
        /// unchanged, so every descendant is labelled with the top-level name. For Main &gt; Shelf
        /// A &gt; Bin 1 this gives "├─ Shelf A (Main)" at level 1 and "├─ Bin 1 (Main)" at level 2.
        /// </summary>
        private void AddChildWarehouseLocations(
            List<WarehouseLocationViewModel> warehouseList,
            List<Location> allLocations,
            int parentId,
            string parentName,
            int level,
            HashSet<int> processedIds,
            List<int>? selectedIds)
        {
            // Siblings keep the Name order of the sorted allLocations list.
            var children = allLocations.Where(l => l.ParentLocationId == parentId);

            foreach (var child in children)
            {
                var isSelected = selectedIds?.Contains(child.Id) ?? false;

                warehouseList.Add(new WarehouseLocationViewModel
                {
                    Id = child.Id,
                    Name = child.Name,
                    DisplayName = $"├─ {child.Name} ({parentName})",
                    IsSelected = isSelected,
                    Level = level,
                    ParentName = parentName
                });
                // Marked here so the leftover pass in BuildHierarchicalWarehouseList skips this
                // child.
                processedIds.Add(child.Id);

                // Recursively add grandchildren
                AddChildWarehouseLocations(warehouseList, allLocations, child.Id, parentName, level + 1, processedIds, selectedIds);
            }
        }

        #region Inline Item Management (for Inventory Managers with Orders)

        /// <summary>
        /// Batch-add multiple items to an existing sales order with deduplication.
        /// Items sharing the same (ItemTemplateId + PreferredLocationIds) that are NOT already
        /// in an active transfer get their QuantityOrdered summed into one row.
        /// If a row is already in an active transfer, a new separate row is created (one-off).
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddItemsBatch([FromBody] AddSalesOrderItemsBatchRequest request)
        {
            // Any exception is logged and turned into a generic failure. Every outcome, including
            // errors, goes back as JSON with a success flag.
            try
            {
                var user = await _userManager.GetUserAsync(User);
                // GetUserAsync gives null when the principal has no matching user.
                if (user == null)
                    return Json(new { success = false, message = "User not found" });

                // A null request and an empty item list are both rejected before any query runs.
                if (request?.Items == null || !request.Items.Any())
                    return Json(new { success = false, message = "No items provided" });

                var organizationId = user.OrganizationId;

                // Scoping by organization means another organization's order id gives "not found".
                // Items are loaded so merge matching below can run in memory.
                var salesOrder = await _context.SalesOrders
                    .Include(so => so.Items)
                    .FirstOrDefaultAsync(so => so.Id == request.SalesOrderId && so.OrganizationId == organizationId);

                if (salesOrder == null)
                    return Json(new { success = false, message = "Sales order not found" });

                // Status is compared as exact strings.
                if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
                    return Json(new { success = false, message = "Cannot add items to a cancelled or completed order" });

                // Find which SO items are currently in an active transfer
                var soItemIds = salesOrder.Items.Select(i => i.Id).ToList();
                // Collects the ids of this order's lines that appear in a transfer not yet
                // Delivered, Completed or Cancelled. These lines are never merge targets, so a
                // moving line keeps its quantity.
                var inActiveTransferSet = new HashSet<int>(
                    await _context.LocationTransferItems
                        .Where(lti => lti.SalesOrderItemId != null
                                      && soItemIds.Contains(lti.SalesOrderItemId.Value)
                                      && lti.Transfer.Status != TransferStatus.Delivered
                                      && lti.Transfer.Status != TransferStatus.Completed
                                      && lti.Transfer.Status != TransferStatus.Cancelled)
                        .Select(lti => lti.SalesOrderItemId!.Value)
                        .Distinct()
                        .ToListAsync());

                // Counts created and merged entries; skipped entries are not counted.
                var addedCount = 0;

                foreach (var item in request.Items)
                {
                    // Templates from another organization or unknown ids are skipped silently.
                    var templateExists = await _context.ItemTemplates
                        .AnyAsync(t => t.Id == item.ItemTemplateId && t.OrganizationId == organizationId);
                    if (!templateExists) continue;

                    // A missing name falls back to "Unknown Item" below.
                    var templateName = await _context.ItemTemplates
                        .Where(t => t.Id == item.ItemTemplateId)
                        .Select(t => t.Name)
                        .FirstOrDefaultAsync();

                    // Convert location IDs → SyncIds
                    string? preferredLocSyncIds = null;
                    // PreferredLocationIds is a JSON int array such as "[3,7]". Malformed JSON
                    // throws into the outer catch before any save, so the whole batch is dropped.
                    // Ids outside the organization are dropped. If none match, the sync ids stay
                    // null while the raw ids are still stored.
                    if (!string.IsNullOrEmpty(item.PreferredLocationIds))
                    {
                        var locIds = JsonSerializer.Deserialize<List<int>>(item.PreferredLocationIds);
                        if (locIds != null && locIds.Any())
                        {
                            var locSyncIds = await _context.Locations
                                .Where(l => l.OrganizationId == organizationId && locIds.Contains(l.Id))
                                .Select(l => l.SyncId)
                                .ToListAsync();
                            if (locSyncIds.Any())
                                preferredLocSyncIds = JsonSerializer.Serialize(locSyncIds);
                        }
                    }

                    // Unique items always get their own row, even if an identical line exists.
                    if (item.IsUnique)
                    {
                        // Unique items always get individual rows
                        string? preferredItemIds = null;
                        string? preferredItemSyncIds = null;
                        if (!string.IsNullOrEmpty(item.UniqueItemIds))
                        {
                            // Parses a comma list and drops entries that are not integers: "5,
                            // x,9" becomes [5,9] and is stored as "[5,9]".
                            var itemIdList = item.UniqueItemIds
                                .Split(',')
                                .Select(s => { int id; return int.TryParse(s.Trim(), out id) ? id : (int?)null; })
                                .Where(id => id.HasValue)
                                .Select(id => id!.Value)
                                .ToList();
                            if (itemIdList.Any())
                            {
                                // Serialized from the parsed list before the organization check,
                                // so this may hold more ids than the sync id list below.
                                preferredItemIds = JsonSerializer.Serialize(itemIdList);
                                var itemSyncIds = await _context.Items
                                    .Where(i => i.OrganizationId == organizationId && itemIdList.Contains(i.Id))
                                    .Select(i => i.SyncId)
                                    .ToListAsync();
                                if (itemSyncIds.Any())
                                    preferredItemSyncIds = JsonSerializer.Serialize(itemSyncIds);
                            }
                        }

                        // LineTotal is quantity times price: 3 at 12.50 gives 37.50.
                        // request.SalesOrderId equals salesOrder.Id because the order was matched
                        // on it.
                        var newItem = new SalesOrderItem
                        {
                            SalesOrderId = request.SalesOrderId,
                            ItemTemplateId = item.ItemTemplateId,
                            Description = templateName ?? "Unknown Item",
                            QuantityOrdered = item.Quantity,
                            UnitCost = item.UnitCost,
                            UnitPrice = item.UnitPrice,
                            LineTotal = item.Quantity * item.UnitPrice,
                            Notes = item.Notes,
                            PreferredSourceLocationIds = item.PreferredLocationIds,
                            PreferredSourceLocationSyncIds = preferredLocSyncIds,
                            PreferredItemIds = preferredItemIds,
                            PreferredItemSyncIds = preferredItemSyncIds,
                            IsPendingSync = true
                        };
                        // Persisted by the first SaveChangesAsync below.
                        _context.SalesOrderItems.Add(newItem);
                    }
                    else
                    {
                        // Non-unique: consolidate into existing row if possible
                        // Match: same template + same preferred locations + NOT in a non-closed transfer + has no preferred specific items
                        var existing = salesOrder.Items.FirstOrDefault(i =>
                            i.ItemTemplateId == item.ItemTemplateId
                            && !i.IsDeleted
                            && string.IsNullOrEmpty(i.PreferredItemIds)
                            && !inActiveTransferSet.Contains(i.Id)
                            && (i.PreferredSourceLocationIds ?? "") == (item.PreferredLocationIds ?? ""));

                        // A merge target has the same template, is not deleted, has no preferred
                        // specific items, is not in an active transfer, and has the same location
                        // string. Null and empty count as equal. Location strings are compared as
                        // text, so "[3,7]" and "[7,3]" do not match.
                        if (existing != null)
                        {
                            // Merge: accumulate qty, update prices if incoming has real prices
                            existing.QuantityOrdered += item.Quantity;
                            // A zero incoming price keeps the stored one. With existing qty 2 at
                            // 10 and incoming qty 3 at 0, the result is qty 5 at 10.
                            if (item.UnitCost > 0) existing.UnitCost = item.UnitCost;
                            if (item.UnitPrice > 0) existing.UnitPrice = item.UnitPrice;
                            // Recomputed from the merged quantity, so the example gives 5 × 10 =
                            // 50.
                            existing.LineTotal = existing.QuantityOrdered * existing.UnitPrice;
                            // Notes from both sides are joined with "; ", not replaced.
                            if (!string.IsNullOrEmpty(item.Notes))
                                existing.Notes = string.IsNullOrEmpty(existing.Notes) ? item.Notes : existing.Notes + "; " + item.Notes;
                            // Merged rows are flagged for sync like new ones.
                            existing.IsPendingSync = true;
                        }
                        else
                        {
                            // New non-unique row
                            var newItem = new SalesOrderItem
                            {
                                SalesOrderId = request.SalesOrderId,
                                ItemTemplateId = item.ItemTemplateId,
                                Description = templateName ?? "Unknown Item",
                                QuantityOrdered = item.Quantity,
                                UnitCost = item.UnitCost,
                                UnitPrice = item.UnitPrice,
                                LineTotal = item.Quantity * item.UnitPrice,
                                Notes = item.Notes,
                                PreferredSourceLocationIds = item.PreferredLocationIds,
                                PreferredSourceLocationSyncIds = preferredLocSyncIds,
                                IsPendingSync = true
                            };
                            // Without PreferredItemIds, this row can be a merge target in later
                            // batches.
                            _context.SalesOrderItems.Add(newItem);
                        }
                    }

                    // Reached for both new and merged rows.
                    addedCount++;
                }

                // A history note is added only when at least one entry was applied.
                if (addedCount > 0)
                {
                    // Trim removes the stray space when either name is blank.
                    var userName = $"{user.FirstName} {user.LastName}".Trim();
                    AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote,
                        $"Added {addedCount} item(s)",
                        user.Email, userName);
                }

                // New rows must be saved before the Items collection is reloaded, so totals
                // include them.
                await _context.SaveChangesAsync();

                // Recalculate totals
                await _context.Entry(salesOrder).Collection(so => so.Items).LoadAsync();
                // Tax uses TaxRate as a percent. A subtotal of 200 at 8.5 gives 17 tax; with 15
                // shipping the total is 232. Deleted lines are left out.
                salesOrder.SubTotal = salesOrder.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
                salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
                salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;

                // With nothing paid, PaymentStatus is left unchanged.
                if (salesOrder.AmountPaid > 0)
                {
                    // Paid covers overpayment too; any smaller positive amount is Partial.
                    salesOrder.PaymentStatus = salesOrder.AmountPaid >= salesOrder.TotalAmount ? "Paid" : "Partial";
                }

                // Stamps the order as changed by this user and flags it for sync.
                salesOrder.UpdatedById = user.Id;
                salesOrder.UpdatedDate = DateTime.UtcNow;
                salesOrder.IsPendingSync = true;

                // Sync linked invoices
                var unsentInvoices = await _context.Invoices
                    .Include(i => i.LineItems)
                    .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                    .ToListAsync();
                // Only Draft invoices follow the order. Their subtotal includes shipping, and
                // their tax rate is copied from the order.
                foreach (var invoice in unsentInvoices)
                {
                    invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                    invoice.TaxRate = salesOrder.TaxRate;
                    invoice.ModifiedBy = user.Email;
                    invoice.ModifiedDate = DateTime.UtcNow;
                    invoice.IsPendingSync = true;
                }

                // A separate save. If it fails, the lines from the first save stay in place while
                // the totals are not updated.
                await _context.SaveChangesAsync();

                // Returns the recomputed totals so the caller can refresh its summary without
                // reloading.
                return Json(new
                {
                    success = true,
                    message = $"{addedCount} item(s) added",
                    totals = new
                    {
                        subTotal = salesOrder.SubTotal,
                        taxAmount = salesOrder.TaxAmount,
                        shipping = salesOrder.ShippingCost,
                        total = salesOrder.TotalAmount,
                        amountPaid = salesOrder.AmountPaid,
                        balanceDue = salesOrder.BalanceDue
                    }
                });
            }
            catch (Exception ex)
            {
                // request may be null here, so the order id is read null-safely.
                _logger.LogError(ex, "Error batch-adding items to sales order {SalesOrderId}", request?.SalesOrderId);
                return Json(new { success = false, message = "Error adding items" });
            }
        }
        #endregion
    }
}
