/*
 * Edits purchase orders within the signed-in user's organization and serves the JSON calls the
 * edit page makes. The GET Edit action loads an order with its items and shipments and copies it
 * into a view model. PopulateDropdowns then fills the ViewBag lists the view needs, and the POST
 * Edit action writes the header fields back. The JSON actions look up vendor bundles and item
 * templates, change an item's quantity, and add line items while recomputing the order total. The
 * actions first resolve the current user and filter records by that user's OrganizationId, so
 * records from another organization are treated as not found.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller
{
    public async Task<IActionResult> Edit(int? id)
    {
        if (id == null)
            return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Each ThenInclude continues only from the Include just before it, so Items is included
        // three times to load each item's item template, bundle template and shipment. The
        // OrganizationId filter makes an order from another organization return NotFound, the same
        // as a missing id.
        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items)
            .ThenInclude(i => i.ItemTemplate)
            .Include(po => po.Items)
            .ThenInclude(i => i.BundleTemplate)
            .Include(po => po.Items)
            .ThenInclude(i => i.Shipment)
            .Include(po => po.Shipments)
            .ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId);

        if (purchaseOrder == null)
            return NotFound();

        // Items and Shipments become lists of the entities loaded above, so the view can reach
        // their templates and shipments without further queries.
        var model = new EditPurchaseOrderViewModel
        {
            Id = purchaseOrder.Id,
            OrderNumber = purchaseOrder.OrderNumber,
            ExternalOrderNumber = purchaseOrder.ExternalOrderNumber,
            VendorId = purchaseOrder.VendorId,
            VendorName = purchaseOrder.VendorName,
            VendorContactEmail = purchaseOrder.VendorContactEmail,
            VendorContactPhone = purchaseOrder.VendorContactPhone,
            OrderDate = purchaseOrder.OrderDate,
            ExpectedDeliveryDate = purchaseOrder.ExpectedDeliveryDate,
            TotalCost = purchaseOrder.TotalCost,
            Currency = purchaseOrder.Currency,
            ReceivingLocationId = purchaseOrder.ReceivingLocationId,
            Status = purchaseOrder.Status,
            Notes = purchaseOrder.Notes,
            Items = purchaseOrder.Items.ToList(),
            Shipments = purchaseOrder.Shipments.ToList()
        };

        // VendorId is passed so the vendor dropdown opens with the order's vendor selected.
        await PopulateDropdowns(user.OrganizationId, purchaseOrder.VendorId);

        // Get vendor's bundle templates for linking items
        if (purchaseOrder.VendorId.HasValue)
        {
            // ViewBag.VendorBundles is set only when the order has a vendor, so the view sees null
            // otherwise; only active vendor-bundle links in the user's organization are listed.
            ViewBag.VendorBundles = await _context.VendorBundleTemplates
                .Include(vbt => vbt.BundleTemplate)
                .Where(vbt => vbt.VendorId == purchaseOrder.VendorId.Value &&
                              vbt.OrganizationId == user.OrganizationId &&
                              vbt.IsActive)
                .ToListAsync();
        }

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, EditPurchaseOrderViewModel model)
    {
        // The id from the route must match the posted model's Id, so a form cannot be posted
        // against another order's address.
        if (id != model.Id)
            return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // When validation fails, nothing is saved and the form is shown again, with the dropdowns
        // refilled because ViewBag values do not survive the post.
        if (ModelState.IsValid)
        {
            try
            {
                // The order is reloaded from the database and only the header fields below are
                // copied onto it, so its items and shipments stay as stored.
                var purchaseOrder = await _context.PurchaseOrders
                    .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId);

                if (purchaseOrder == null)
                    return NotFound();

                purchaseOrder.OrderNumber = model.OrderNumber;
                purchaseOrder.ExternalOrderNumber = model.ExternalOrderNumber;
                purchaseOrder.VendorId = model.VendorId;
                purchaseOrder.VendorName = model.VendorName;
                purchaseOrder.VendorContactEmail = model.VendorContactEmail;
                purchaseOrder.VendorContactPhone = model.VendorContactPhone;
                purchaseOrder.OrderDate = model.OrderDate;
                purchaseOrder.ExpectedDeliveryDate = model.ExpectedDeliveryDate;
                purchaseOrder.TotalCost = model.TotalCost;
                purchaseOrder.Currency = model.Currency;
                purchaseOrder.ReceivingLocationId = model.ReceivingLocationId;
                purchaseOrder.Notes = model.Notes;
                // UpdatedById records which user made this edit.
                purchaseOrder.UpdatedById = user.Id;

                // Update marks the entity as Modified, so every column of the order is written,
                // not just the ones whose values changed.
                _context.Update(purchaseOrder);
                await _context.SaveChangesAsync();

                // TempData keeps the message across the redirect so the Details page can show it.
                TempData["Success"] = "Purchase order updated successfully.";
                return RedirectToAction(nameof(Details), new { id = purchaseOrder.Id });
            }
            catch (DbUpdateConcurrencyException)
            {
                // On a concurrency conflict the action answers NotFound if the order has since
                // been deleted and rethrows the exception in every other case.
                if (!PurchaseOrderExists(model.Id))
                    return NotFound();
                throw;
            }
        }

        await PopulateDropdowns(user.OrganizationId, model.VendorId);
        return View(model);
    }

    /// <summary>
    /// Returns the vendor's active bundles as JSON; the id field is the BundleTemplateId rather
    /// than the vendor-bundle link's own id, and the list is empty when the vendor has none in this
    /// organization.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetVendorBundles(int vendorId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        var bundles = await _context.VendorBundleTemplates
            .Include(vbt => vbt.BundleTemplate)
            .Where(vbt => vbt.VendorId == vendorId &&
                          vbt.OrganizationId == user.OrganizationId &&
                          vbt.IsActive)
            .Select(vbt => new
            {
                id = vbt.BundleTemplateId,
                name = vbt.BundleTemplate!.Name,
                vendorSku = vbt.VendorPartNumber,
                costPrice = vbt.VendorPrice
            })
            .ToListAsync();

        return Json(new { bundles });
    }

    private async Task PopulateDropdowns(int organizationId, int? selectedVendorId = null)
    {
        // SelectList reads the "Id" and "Name" properties for value and text; a null
        // selectedVendorId leaves no entry selected.
        ViewBag.Vendors = new SelectList(await _context.Vendors
            .Where(v => v.OrganizationId == organizationId && v.IsActive)
            .OrderBy(v => v.Name)
            .ToListAsync(), "Id", "Name", selectedVendorId);

        // Get locations that are not job sites (warehouses/receiving locations only)
        var receivingLocations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == organizationId &&
                        l.ParentLocationId == null &&
                        l.Status == LocationStatus.Active &&
                        (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .ToListAsync();
        // Only active top-level locations qualify, and locations with no type are kept; no
        // selected value is passed for this list.
        ViewBag.ReceivingLocations = new SelectList(receivingLocations, "Id", "Name");

        // Draft templates and templates with a SubUnitParentTemplateSyncId are left out, the same
        // filter GetItemTemplates uses, so the dropdown and the search offer the same templates.
        ViewBag.ItemTemplates = await _context.ItemTemplates
            .Where(it => it.OrganizationId == organizationId &&
                         !it.IsDraft &&
                         it.SubUnitParentTemplateSyncId == null)
            .OrderBy(it => it.Name)
            .ToListAsync();

        // Every bundle template in the organization is listed, regardless of vendor.
        ViewBag.BundleTemplates = await _context.BundleTemplates
            .Where(bt => bt.OrganizationId == organizationId)
            .OrderBy(bt => bt.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Builds the next order number by counting existing numbers with the same prefix. For vendor
    /// "A-1 Parts!" the non-alphanumerics are stripped to "A1Parts". If two orders already start
    /// with "A1Parts-&lt;date&gt;", this returns "A1Parts-&lt;date&gt;-0003". D4 pads to four
    /// digits but does not cut longer numbers, so sequence 10000 stays five digits. Without a
    /// vendor, the current year is used and orderDate is ignored.
    /// </summary>
    private string GenerateOrderNumber(string? vendorName = null, DateTime? orderDate = null)
    {
        if (!string.IsNullOrEmpty(vendorName))
        {
            // Generate PO number with vendor name and date: VendorName-YYYY-MM-DD-XXXX
            var cleanVendorName = Regex.Replace(vendorName, @"[^a-zA-Z0-9]", "");
            // A missing orderDate falls back to today's local date.
            var date = (orderDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            var baseNumber = $"{cleanVendorName}-{date}";

            // Count existing POs with the same base number
            var count = _context.PurchaseOrders
                .Count(po => po.OrderNumber.StartsWith(baseNumber));

            var sequence = count + 1;
            return $"{baseNumber}-{sequence:D4}";
        }
        else
        {
            // Fallback to old format if no vendor specified
            var year = DateTime.Now.Year;
            var count = _context.PurchaseOrders
                .Count(po => po.OrderNumber.StartsWith($"PO-{year}-"));

            var sequence = count + 1;
            return $"PO-{year}-{sequence:D4}";
        }
    }

    private bool PurchaseOrderExists(int id)
    {
        return _context.PurchaseOrders.Any(e => e.Id == id);
    }

    /// <summary>
    /// Returns at most 20 matching templates as JSON. With no signed-in user it returns an empty
    /// array instead of 401, so the client always receives a list.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetItemTemplates(string? search, int? purchaseOrderId = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new List<object>());

        var query = _context.ItemTemplates
            .Include(it => it.Category)
            .Include(it => it.Properties)
            .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDraft && it.SubUnitParentTemplateSyncId == null);

        // A null, empty or whitespace-only search applies no text filter, so the first 20
        // templates by name are returned.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(it => it.Name.Contains(search) || 
                                      (it.VendorPartNumber != null && it.VendorPartNumber.Contains(search)));
        }

        // If editing an existing PO, exclude templates that are already added
        if (purchaseOrderId.HasValue)
        {
            // Template ids already on the order are loaded first and excluded through Contains, so
            // a template is not offered twice for the same order; lines that have only a bundle
            // template are skipped by the null check.
            var existingTemplateIds = await _context.PurchaseOrderItems
                .Where(i => i.PurchaseOrderId == purchaseOrderId.Value && i.ItemTemplateId != null)
                .Select(i => i.ItemTemplateId!.Value)
                .ToListAsync();

            query = query.Where(it => !existingTemplateIds.Contains(it.Id));
        }

        // Properties are loaded with each template so the price values can be read from them in
        // memory after the query.
        var templates = await query
            .OrderBy(it => it.Name)
            .Take(20)
            .Select(it => new
            {
                id = it.Id,
                name = it.Name,
                sku = it.VendorPartNumber,
                categoryName = it.Category != null ? it.Category.Name : null,
                uom = it.UnitName,
                properties = it.Properties.ToList()
            })
            .ToListAsync();

        // Process templates to extract cost, unit cost, and unit price from properties
        var result = templates.Select(t =>
        {
            // This second projection runs in memory after ToListAsync because GetPropertyValue is
            // a C# method the database query cannot run; the raw property list is dropped from the
            // JSON.
            var props = t.properties;
            
            // Extract Cost
            var cost = GetPropertyValue(props, "Cost");
            
            // Extract Unit Cost - try multiple property names (preference order)
            var unitCost = GetPropertyValue(props, "Unit Cost", "UnitCost", "Unit Cost (per Unit)");
            
            // Extract Unit Price - try multiple property names
            var unitPrice = GetPropertyValue(props, "Unit Price", "Price", "Unit Price (per Unit)");

            return new
            {
                id = t.id,
                name = t.name,
                sku = t.sku,
                categoryName = t.categoryName,
                uom = t.uom,
                cost = cost,
                unitCost = unitCost,
                unitPrice = unitPrice
            };
        }).ToList();

        return Json(result);
    }

    /// <summary>
    /// Tries the names in the order given and returns the first value that parses as a decimal. For
    /// example, with names "Unit Cost" and "UnitCost", a "Unit Cost" value of "n/a" fails to parse
    /// and a "UnitCost" value of "12.50" then gives 12.50. Names are matched case-insensitively,
    /// only the first property with each name is checked, and null is returned when nothing parses.
    /// </summary>
    private decimal? GetPropertyValue(IEnumerable<ItemTemplateProperty> properties, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            var prop = properties.FirstOrDefault(p => 
                p.PropertyName.Equals(name, StringComparison.OrdinalIgnoreCase));
            
            if (prop != null && decimal.TryParse(prop.PropertyValue, out decimal value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Reports every outcome as JSON with a success flag and an error message instead of HTTP
    /// status codes.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UpdateItemQuantity(int itemId, int quantity)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, error = "Unauthorized" });

        if (quantity < 1)
            return Json(new { success = false, error = "Quantity must be at least 1" });

        var item = await _context.PurchaseOrderItems
            .Include(i => i.PurchaseOrder)
            .FirstOrDefaultAsync(i => i.Id == itemId && i.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (item == null)
            return Json(new { success = false, error = "Item not found" });

        // Once any quantity of the item has shipped, its ordered quantity can no longer be changed
        // here.
        if (item.QuantityShipped > 0)
            return Json(new { success = false, error = "Cannot change quantity of shipped items" });

        // Only QuantityOrdered is set; SaveChangesAsync writes that change on the item tracked
        // from the query above.
        item.QuantityOrdered = quantity;
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> AddItem(AddPurchaseOrderItemViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Verify purchase order belongs to user's organization
        var purchaseOrder = await _context.PurchaseOrders
            .FirstOrDefaultAsync(po => po.Id == model.PurchaseOrderId && po.OrganizationId == user.OrganizationId);

        if (purchaseOrder == null)
            return NotFound();

        // Verify linked templates belong to user's organization
        if (model.ItemTemplateId is int itemTemplateId &&
            !await _context.ItemTemplates.AnyAsync(it => it.Id == itemTemplateId && it.OrganizationId == user.OrganizationId))
            return NotFound();

        if (model.BundleTemplateId is int bundleTemplateId &&
            !await _context.BundleTemplates.AnyAsync(bt => bt.Id == bundleTemplateId && bt.OrganizationId == user.OrganizationId))
            return NotFound();

        // LineTotal is quantity times unit cost, for example 3 × 4.50 = 13.50.
        var item = new PurchaseOrderItem
        {
            PurchaseOrderId = model.PurchaseOrderId,
            DisplayOrder = model.DisplayOrder,
            ItemTemplateId = model.ItemTemplateId,
            BundleTemplateId = model.BundleTemplateId,
            Description = model.Description,
            VendorPartNumber = model.SKU,
            CategoryName = model.CategoryName,
            QuantityOrdered = model.QuantityOrdered,
            UnitOfMeasure = model.UnitOfMeasure,
            UnitCost = model.UnitCost,
            LineTotal = model.QuantityOrdered * model.UnitCost,
            UnitPrice = model.UnitPrice,
            CreatedById = user.Id
        };

        // Add only stages the new item, so the SumAsync query below cannot see it yet and its
        // LineTotal is added on top. Saved lines of 10 and 20 plus the new 13.50 give a TotalCost
        // of 43.50.
        _context.PurchaseOrderItems.Add(item);
        
        // Update PO total
        purchaseOrder.TotalCost = await _context.PurchaseOrderItems
            .Where(i => i.PurchaseOrderId == model.PurchaseOrderId)
            .SumAsync(i => i.LineTotal) + item.LineTotal;
        
        // A single save writes the new item and the updated order total together.
        await _context.SaveChangesAsync();

        // item.Id is read after the save, once the database-generated key has been assigned to the
        // entity.
        return Json(new { 
            success = true, 
            item = new {
                id = item.Id,
                description = item.Description,
                sku = item.VendorPartNumber,
                categoryName = item.CategoryName,
                quantityOrdered = item.QuantityOrdered,
                unitOfMeasure = item.UnitOfMeasure,
                unitCost = item.UnitCost,
                extendedCost = item.LineTotal,
                unitPrice = item.UnitPrice,
                itemTemplateId = item.ItemTemplateId,
                bundleTemplateId = item.BundleTemplateId
            },
            newTotal = purchaseOrder.TotalCost
        });
    }
}
