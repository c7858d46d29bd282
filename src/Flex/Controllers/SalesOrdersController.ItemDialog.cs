/*
 * Returns one sales order's line items and totals as JSON for an item dialog, limited to the
 * caller's organization. The action reads the organization from the user's claims and loads the
 * order with its items and their templates. It then builds two in-memory lookups keyed by item id:
 * one maps each item to a transfer reference from live location transfers, and the other maps each
 * item to the names of its preferred source locations, parsed from a JSON array of ids. Both
 * lookups are read only while projecting each item into the response.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Flex.Extensions;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class SalesOrdersController : Controller
{
     /// <summary>
     /// A missing order is answered with a normal JSON body whose success is false, not with an
     /// HTTP error status.
     /// </summary>
     [Authorize(Policy = "ViewSalesOrders")]
    public async Task<IActionResult> Item(int id)
    {
        var orgIdClaim = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgIdClaim)) return Unauthorized();
        // Only an absent or empty claim yields 401; a claim that is not a number makes int.Parse
        // throw.
        int organizationId = int.Parse(orgIdClaim);

        // Matching on OrganizationId as well as id means an order from another organization looks
        // the same as one that does not exist.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Items).ThenInclude(i => i.ItemTemplate)
            .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

        if (salesOrder == null)
            return Json(new { success = false, message = "Sales order not found" });

        // ── Lookup: SalesOrderItemId → TR-XXXXXX transfer reference ──────────
        // Excludes transfers that are Deleted(7), Cancelled(8), or Error(6).
        var soItemIds = salesOrder.Items.Select(i => i.Id).ToList();
        // soItemIds includes deleted items, so they can still get a transfer reference.
        var soItemTransferRows = await _context.LocationTransferItems
            .Include(lti => lti.Transfer)
            .Where(lti =>
                lti.SalesOrderItemId != null &&
                soItemIds.Contains(lti.SalesOrderItemId.Value) &&
                lti.Transfer.Status != TransferStatus.Deleted &&
                lti.Transfer.Status != TransferStatus.Cancelled &&
                lti.Transfer.Status != TransferStatus.Error)
            .Select(lti => new { SoItemId = lti.SalesOrderItemId!.Value, TransferId = lti.Transfer.Id })
            .ToListAsync();

        // When an item sits on several qualifying transfers, g.First() takes whichever row came
        // first, since the query sets no order. D6 zero-pads the id, so transfer 42 becomes
        // TR-000042.
        var transferMap = soItemTransferRows
            .GroupBy(x => x.SoItemId)
            .ToDictionary(g => g.Key, g => $"TR-{g.First().TransferId:D6}");

        // ── Lookup: PreferredSourceLocationIds → location display names ──────
        // Parse JSON arrays of location IDs and look up their names so the modal
        // can show "Prefers: Location A / Location B" without a separate call.
        var prefLocNamesMap = new Dictionary<int, List<string>>(); // itemId → names
        // Parsed ids are kept in their stored order so the names come out in preference order.
        // allLocIds gathers every id so all names are fetched in one query.
        var prefIdsMap  = new Dictionary<int, List<int>>(); // itemId → ordered IDs
        var allLocIds   = new HashSet<int>();
        // Deleted items are skipped here and never get names, though they still appear in the
        // items list below.
        foreach (var item in salesOrder.Items.Where(i => !i.IsDeleted))
        {
            if (string.IsNullOrEmpty(item.PreferredSourceLocationIds)) continue;
            try
            {
                // The JSON literal null deserializes to null, and an empty array is dropped by the
                // next check.
                var ids = JsonSerializer.Deserialize<List<int>>(item.PreferredSourceLocationIds);
                if (ids != null && ids.Any())
                {
                    prefIdsMap[item.Id] = ids;
                    foreach (var locId in ids) allLocIds.Add(locId);
                }
            }
            catch { /* malformed JSON — skip */ }
        }

        if (allLocIds.Any())
        {
            var locNames = await _context.Locations
                .Where(l => allLocIds.Contains(l.Id))
                .Select(l => new { l.Id, l.Name })
                .ToDictionaryAsync(l => l.Id, l => l.Name);

            // Ids with no matching location are dropped. For example, [3, 9] with only location 3
            // present gives one name. If no id matches, the item gets no entry and
            // preferredLocationNames is null.
            foreach (var kv in prefIdsMap)
            {
                var names = kv.Value
                    .Where(id => locNames.ContainsKey(id))
                    .Select(id => locNames[id])
                    .ToList();
                if (names.Any()) prefLocNamesMap[kv.Key] = names;
            }
        }

        // canEdit is false only for the exact, case-sensitive statuses "Cancelled" and "Complete".
        // Totals are read from the stored order fields rather than recomputed from the items.
        return Json(new
        {
            success = true,
            canEdit = salesOrder.Status != "Cancelled" && salesOrder.Status != "Complete",
            items = salesOrder.Items.Select(item => new
            {
                id            = item.Id,
                templateId    = item.ItemTemplateId,
                name          = item.ItemTemplate.Name,
                details       = item.ItemTemplate.Details,
                quantity      = item.Quantity,
                fulfilledQty  = item.FulfilledQuantity,
                unitPrice     = item.UnitPrice,
                taxRate       = item.ItemTemplate.TaxRate,
                // Location preference metadata
                preferredSourceLocationIds  = item.PreferredSourceLocationIds  ?? (string?)null,
                locationFulfillmentOverride = item.LocationFulfillmentOverride ?? false,
                locationNotes               = item.LocationNotes               ?? (string?)null,
                preferredLocationNames      = prefLocNamesMap.TryGetValue(item.Id, out var names)
                                                  ? names : (List<string>?)null,
                // TR-XXXXXX reference for the modal's Transfer column
                transferNumber = transferMap.TryGetValue(item.Id, out var tr) ? tr : (string?)null
            }),
            totals = new
            {
                subTotal       = salesOrder.SubTotal,
                taxAmount      = salesOrder.TaxAmount,
                shippingCost   = salesOrder.ShippingCost,
                totalAmount    = salesOrder.TotalAmount,
                amountPaid     = salesOrder.AmountPaid,
                balanceDue     = salesOrder.BalanceDue
            }
        });
    }

}
