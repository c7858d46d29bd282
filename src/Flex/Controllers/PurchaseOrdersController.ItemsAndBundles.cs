/*
 * Serves two JSON GET endpoints for purchase-order screens. Each is scoped to the signed-in user's
 * organization and returns 401 when no user resolves. One lists a purchase order's items not yet
 * assigned to a shipment, with template names flattened in. The other lists a vendor's bundle
 * templates plus vendor-less ones, costing each bundle from its item templates' "Cost" property.
 */
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller
{
    #region Returns the items in a purchase order for "create shipment"
    [HttpGet]
    public async Task<IActionResult> GetPurchaseOrderItems(int purchaseOrderId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Items with a ShipmentId are excluded, so an item leaves this list once assigned; the
        // organization filter means another organization's purchaseOrderId yields an empty list
        // rather than an error.
        var poItems = await _context.PurchaseOrderItems
            .Include(i => i.ItemTemplate)
            .Include(i => i.BundleTemplate)
            .Where(i => i.PurchaseOrderId == purchaseOrderId
                    && i.ShipmentId == null
                    && i.PurchaseOrder.OrganizationId == user.OrganizationId)
            .Select(i => new {
                Id = i.Id,
                Description = i.Description,
                QuantityOrdered = i.QuantityOrdered,
                QuantityShipped = i.QuantityShipped,
                ItemTemplateName = i.ItemTemplate != null ? i.ItemTemplate.Name : null,
                BundleTemplateName = i.BundleTemplate != null ? i.BundleTemplate.Name : null
            })
            .ToListAsync();

        return Json(poItems);
    }
        #endregion

    #region Vendor bundle templates (filtered by vendor)
    [HttpGet]
    public async Task<IActionResult> GetBundleTemplates(int vendorId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Templates with no vendor are offered for every vendor and come back with isVendorMatched
        // false.
        var templates = await _context.BundleTemplates
            .Include(bt => bt.Items)
            .Where(bt => bt.OrganizationId == user.OrganizationId
                      && (bt.VendorId == vendorId || bt.VendorId == null))
            .ToListAsync();

        var result = new List<object>();
        foreach (var bt in templates)
        {
            // Counts every bundle item's quantity, including items whose template is missing and
            // which are therefore left out of the items list below.
            var totalQty = bt.Items.Sum(i => i.Quantity);
            decimal totalCost = 0;
            var items = new List<object>();

            foreach (var item in bt.Items)
            {
                // Runs one query per bundle item; an unset or missing template skips the item
                // entirely.
                var itemTemplate = item.ItemTemplateId.HasValue
                    ? await _context.ItemTemplates
                        .Include(it => it.Properties)
                        .FirstOrDefaultAsync(it => it.Id == item.ItemTemplateId.Value)
                    : null;

                decimal? costValue = null;
                if (itemTemplate != null)
                {
                    var costProp = itemTemplate.Properties?.FirstOrDefault(
                        p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase));
                    // A missing or non-numeric Cost leaves cost null and adds nothing; for
                    // example, Cost 2.50 with quantity 4 adds 10.00 to totalCost.
                    if (costProp != null && decimal.TryParse(costProp.PropertyValue, out decimal cp))
                    {
                        costValue = cp;
                        totalCost += cp * item.Quantity;
                    }

                    items.Add(new
                    {
                        itemName = itemTemplate.Name,
                        quantity = item.Quantity,
                        cost = costValue
                    });
                }
            }

            // wholesalePrice falls back to the computed totalCost only when the template has none
            // set.
            result.Add(new
            {
                id = bt.Id,
                name = bt.Name,
                description = bt.Description,
                vendorPartNumber = bt.VendorPartNumber,
                wholesalePrice = bt.WholesalePrice ?? totalCost,
                totalCost = totalCost,
                totalQuantity = totalQty,
                items = items,
                isVendorMatched = bt.VendorId == vendorId
            });
        }

        return Json(result);
    }
    #endregion
}
