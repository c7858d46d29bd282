/*
 * Renders the details page for one sales order, scoped to the organization in the caller's
 * "OrganizationId" claim. The order is loaded in a single query together with its customer,
 * address, items, source locations, transfers (with their locations and items), shipments,
 * invoices with payments, and updates. From that graph and three further transfer-item queries it
 * builds lookup tables that the view reads from ViewData and ViewBag. These cover location paths,
 * picking quantities, transfer membership, routing status and preferred location names. It then
 * builds timeline and invoice summary models and passes the order itself to the view.
 */
using Flex.Data;
using Flex.Extensions;
using System.Text.Json;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.SalesOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Returns 404 when no id is given or no order matches both the id and the caller's
        /// organization, and 401 when the organization claim is absent or empty.
        /// </summary>
        public async Task<IActionResult> Details(int? id)
        {
            if (id == null) return NotFound();

            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
                return Unauthorized();

            // A claim value that is not an integer makes int.Parse throw rather than return a
            // result.
            int organizationId = int.Parse(organizationIdClaim);
            
            // Eager load all related data
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Customer)
                .Include(so => so.DeliveryAddress)
                .Include(so => so.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(so => so.SourceLocations)
                    .ThenInclude(sl => sl.Location)
                .Include(so => so.Transfers)
                    .ThenInclude(t => t.Transfer)
                    .ThenInclude(l => l.SourceLocation)
                .Include(so => so.Transfers)
                    .ThenInclude(t => t.Transfer)
                    .ThenInclude(l => l.DestinationLocation)
                .Include(so => so.Transfers)
                    .ThenInclude(t => t.Transfer)
                    .ThenInclude(l => l.TransferItems)
                    .ThenInclude(ti => ti.Item)
                    .ThenInclude(i => i.Location)
                .Include(so => so.Shipments)
                .Include(so => so.Invoices)
                    .ThenInclude(i => i.Payments)
                .Include(so => so.Updates)
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);
                        
            // Because the organization filter is part of the query, an order belonging to another
            // organization also ends here as NotFound.
            if (salesOrder == null) return NotFound();
                        
            // Build location path map for source locations (from originally preferred locations)
            if (salesOrder.SourceLocations != null)
            {
                // Keyed by LocationId, so two source locations pointing at the same location share
                // one entry.
                var sourceLocationPaths = new Dictionary<int, string>();
                foreach (var sourceLoc in salesOrder.SourceLocations)
                {
                    if (sourceLoc.Location != null)
                    {
                        // Paths are resolved one location at a time, each awaited before the next.
                        var pickingPath = await _locationPathHelper.GetFullPathAsync(sourceLoc.Location);
                        sourceLocationPaths[sourceLoc.LocationId] = pickingPath;
                    }
                }
                ViewData["SourceLocationPaths"] = sourceLocationPaths;
            }
            
                        
            // Build a mapping of SO items to their selected picking locations (from transfers)
            if (salesOrder.Transfers?.Any() == true)
            {
                // Outer key is the sales order item id, inner key is a location path string, and
                // the value is the quantity summed across transfers.
                var pickingLocations = new Dictionary<int, Dictionary<string, int>>();
                
                // Only Cancelled transfers are skipped here; Rejected and Completed transfers
                // still add to the picking quantities.
                foreach (var transfer in salesOrder.Transfers.Where(t => t.Transfer?.TransferItems != null && t.Transfer.Status != TransferStatus.Cancelled))
                {
                    foreach (var transferItem in transfer.Transfer.TransferItems)
                    {
                        if (transferItem.SalesOrderItemId.HasValue && transferItem.Item != null)
                        {
                            if (!pickingLocations.ContainsKey(transferItem.SalesOrderItemId.Value))
                            {
                                pickingLocations[transferItem.SalesOrderItemId.Value] = new Dictionary<string, int>();
                            }
                            
                            // Items with no location are grouped under this label, so their
                            // quantities merge into one entry per order item.
                            var pickLocationPath = "Unknown Location";
                            if (transferItem.Item.Location != null)
                            {
                                var locationChain = await _locationPathHelper.GetFullPathAsync(transferItem.Item.Location);
                                pickLocationPath = locationChain;
                            }
                            
                            // Adds to an existing path entry. For example, two transfer items for
                            // order item 5 at the same path with quantities 3 and 2 give 5.
                            if (pickingLocations[transferItem.SalesOrderItemId.Value].ContainsKey(pickLocationPath))
                            {
                                pickingLocations[transferItem.SalesOrderItemId.Value][pickLocationPath] += transferItem.Quantity;
                            }
                            else
                            {
                                pickingLocations[transferItem.SalesOrderItemId.Value][pickLocationPath] = transferItem.Quantity;
                            }
                        }
                    }
                }
                
                // Set only when the order has transfers; otherwise the view finds no
                // PickingLocations entry.
                ViewBag.PickingLocations = pickingLocations;
            }

            // Calculate which items are in active transfers (for button display)
            var soItemIds = salesOrder.Items.Where(i => !i.IsDeleted).Select(i => i.Id).ToList();
            // Stays false when the order has no undeleted items, because the routing check below
            // is skipped.
            var hasItemsNeedingTransfers = false;
            
            if (soItemIds.Any())
            {
                // SO items with quantity reserved in active transfers (actual reserved quantities)
                var itemsInActiveTransfers = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .Where(lti => lti.SalesOrderItemId != null
                        && soItemIds.Contains(lti.SalesOrderItemId.Value)
                        && lti.Transfer.Status != TransferStatus.Cancelled
                        && lti.Transfer.Status != TransferStatus.Rejected
                        && lti.Transfer.Status != TransferStatus.Completed)
                    .Select(lti => new { SoItemId = lti.SalesOrderItemId!.Value, TransferId = lti.Transfer.Id, lti.Quantity })
                    .ToListAsync();

                // Active here means the transfer is not Cancelled, Rejected or Completed.
                ViewBag.SoItemIdsInActiveTransfers = itemsInActiveTransfers.Select(x => x.SoItemId).ToHashSet();
                // When an item sits in several active transfers, only the first returned transfer
                // is shown. The id is zero-padded to six digits, so transfer 42 becomes
                // "TR-000042".
                ViewBag.SoItemTransferMap = itemsInActiveTransfers
                    .GroupBy(x => x.SoItemId)
                    .ToDictionary(g => g.Key, g => "TR-" + g.First().TransferId.ToString("D6"));

                // SO items that have any transfer (active or completed - no cancelled)
                var itemsInAnyTransfer = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .Where(lti => lti.SalesOrderItemId != null
                        && soItemIds.Contains(lti.SalesOrderItemId.Value)
                        && lti.Transfer.Status != TransferStatus.Cancelled
                        && lti.Transfer.Status != TransferStatus.Rejected)
                    .Select(lti => lti.SalesOrderItemId!.Value)
                    .Distinct()
                    .ToListAsync();

                // Unlike the active set, this one includes Completed transfers; Cancelled and
                // Rejected are still excluded.
                ViewBag.SoItemIdsInAnyTransfer = itemsInAnyTransfer.ToHashSet();

                // Sum quantities routed via non-cancelled transfers per SO item in one query.
                var itemRoutedQuantities = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .Where(lti => lti.SalesOrderItemId != null
                        && soItemIds.Contains(lti.SalesOrderItemId.Value)
                        && lti.Transfer.Status != TransferStatus.Cancelled
                        && lti.Transfer.Status != TransferStatus.Rejected)
                    .GroupBy(lti => lti.SalesOrderItemId!.Value)
                    .Select(g => new { SoItemId = g.Key, TotalQuantity = g.Sum(x => x.Quantity) })
                    .ToDictionaryAsync(x => x.SoItemId, x => x.TotalQuantity);
                
                // Check if any item hasn't been fully routed yet
                foreach (var item in salesOrder.Items.Where(i => !i.IsDeleted))
                {
                    // Items with no non-cancelled, non-rejected transfer count as 0 routed.
                    var routedQty = itemRoutedQuantities.GetValueOrDefault(item.Id, 0);
                    
                    // An item ordered at 10 with 7 routed makes the flag true. Over-routed items,
                    // such as 10 ordered and 12 routed, do not.
                    if (item.QuantityOrdered > routedQty)
                    {
                        hasItemsNeedingTransfers = true;
                        break; // Found at least one unrouted item, no need to check further
                    }
                }
            }
            else
            {
                // With no undeleted items, the view gets empty collections instead of unset
                // entries.
                ViewBag.SoItemIdsInActiveTransfers = new HashSet<int>();
                ViewBag.SoItemTransferMap = new Dictionary<int, string>();
                ViewBag.SoItemIdsInAnyTransfer = new HashSet<int>();
            }
            
            // Set on both paths, so the view always receives a boolean.
            ViewBag.HasItemsNeedingTransfers = hasItemsNeedingTransfers;

            // Build map of SO item ID to preferred location ID (deserialized from PreferredSourceLocationIds)
            var soItemLocationMap = new Dictionary<int, List<string>>();
            // Holds the parsed ids per item so that names can be looked up after a single database
            // query.
            var soItemIdToPreferredLocationIdsMap = new Dictionary<int, List<int>>();
            // Union of every preferred location id across items, used as the filter for that
            // query.
            var soAllLocationIds = new HashSet<int>(); // Track all location IDs needed
            
            foreach (var item in salesOrder.Items.Where(i => !i.IsDeleted))
            {
                if (!string.IsNullOrEmpty(item.PreferredSourceLocationIds))
                {
                    try
                    {
                        // Expects a JSON array of integers such as "[3,7]"; any other shape throws
                        // and is swallowed by the catch below.
                        var locationIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.PreferredSourceLocationIds);
                        if (locationIds != null && locationIds.Any())
                        {
                            // Null or empty arrays are not recorded, so such items get no entry in
                            // either map.
                            soItemIdToPreferredLocationIdsMap[item.Id] = locationIds;
                            
                            // Collect all location IDs we'll need to resolve
                            foreach (var locId in locationIds)
                            {
                                soAllLocationIds.Add(locId);
                            }
                        }
                    }
                    catch
                    {
                        // If deserialization fails, skip this item
                    }
                }
            }

            // Resolve location names for all needed locations (single query instead of N+1)
            if (soAllLocationIds.Any())
            {
                // One query for all collected ids; ids with no matching Location row are simply
                // absent from the result.
                var locationNames = await _context.Locations
                    .Where(l => soAllLocationIds.Contains(l.Id))
                    .Select(l => new { l.Id, l.Name })
                    .ToDictionaryAsync(l => l.Id, l => l.Name);

                // Now populate soItemLocationMap with resolved names
                foreach (var kvp in soItemIdToPreferredLocationIdsMap)
                {
                    // Keeps the order stored in the JSON and drops ids whose location was not
                    // found. For example, [3,9] with only 3 found yields one name.
                    var locationNamesList = kvp.Value
                        .Where(locId => locationNames.ContainsKey(locId))
                        .Select(locId => locationNames[locId])
                        .ToList();
                    // Items whose ids all failed to resolve are left out of the view map instead
                    // of getting an empty list.
                    if (locationNamesList.Any())
                    {
                        soItemLocationMap[kvp.Key] = locationNamesList;
                    }
                }
            }

            // Populate SO item to preferred locations mapping for the view
            ViewBag.SoPreferredLocationNamesMap = soItemLocationMap;

            // Create timeline view model
            var timelineViewModel = new SalesOrderTimelineViewModel
            {
                SalesOrderId = salesOrder.Id,
                Updates = salesOrder.Updates?.OrderByDescending(u => u.CreatedDate).ToList() ?? new List<SalesOrderUpdate>(),
                CanAddUpdate = User.HasPermission("ManageSalesOrders")
            };
            // Updates are sorted newest first. A null Updates collection becomes an empty list.
            ViewBag.TimelineViewModel = timelineViewModel;

            // Create invoices view model
            var invoices = salesOrder.Invoices?.Where(i => i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Consolidated).ToList() ?? new List<Invoice>();
            // The displayed Invoices list contains every invoice, cancelled and consolidated
            // included, ordered by sequence number with a null number sorting as 1. All totals use
            // the filtered list instead. For example, a 100 order total with a 60 active invoice
            // and a 30 cancelled invoice shows both invoices but reports 60 invoiced and 40
            // uninvoiced.
            var invoicesViewModel = new SalesOrderInvoicesViewModel
            {
                SalesOrderId = salesOrder.Id,
                SalesOrderStatus = salesOrder.Status,
                SalesOrderTotal = salesOrder.TotalAmount,
                Invoices = salesOrder.Invoices?.OrderBy(i => i.InvoiceSequenceNumber ?? 1).ToList() ?? new List<Invoice>(),
                CanManageInvoices = User.HasPermission("ManageInvoices"),
                TotalInvoiced = invoices.Sum(i => i.Total),
                TotalPaid = invoices.Sum(i => i.AmountPaid),
                TotalStoreCreditApplied = invoices.Sum(i => i.StoreCreditApplied),
                TotalOutstanding = invoices.Sum(i => i.BalanceDue),
                UninvoicedAmount = salesOrder.TotalAmount - invoices.Sum(i => i.Total),
                CustomerEmail = salesOrder.Customer?.Email
            };
            // The view reads invoice totals from this model rather than recomputing them from the
            // order.
            ViewBag.InvoicesViewModel = invoicesViewModel;
            
            // The order entity with its full include graph is the page model; every other derived
            // value travels through ViewData and ViewBag.
            return View(salesOrder);
        }
    }
}
