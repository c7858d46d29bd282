/*
 * Serves the details page for one location transfer: it loads the transfer with its locations,
 * items, waypoints, users, job and sales order, scoped to the signed-in user's organization, then
 * fills ViewData with values the view reads alongside the model. Items are reloaded separately
 * with query filters off and swapped into the transfer items before anything groups them or builds
 * their paths, so bundle grouping, item paths and sales-order grouping all see those reloaded
 * items. Location paths come from the path helper. A destination whose name starts with a prefix
 * is shown as a customer and address. Two private recursive helpers walk parent links in an
 * in-memory location list.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Returns NotFound when id is missing, or when no transfer with that id belongs to the user's
    /// organization. Because the organization check is part of the lookup itself, a transfer from
    /// another organization looks the same as one that does not exist.
    /// </summary>
    public async Task<IActionResult> Details(int? id, string returnUrl = null)
    {
        if (id == null)
        {
            return NotFound();
        }

        // An explicit returnUrl wins. Otherwise a Referer containing "/Home" points the back link
        // at the home page, and with neither, ReturnUrl is left unset.
        if (!string.IsNullOrEmpty(returnUrl))
        {
            ViewData["ReturnUrl"] = returnUrl;
        }
        else
        {
            var referer = Request.Headers["Referer"];
            if (referer.ToString().Contains("/Home"))
            {
                ViewData["ReturnUrl"] = Url.Action("Index", "Home");
            }
        }

        // The user's OrganizationId scopes the transfer, item and location queries below.
        var user = await _userManager.GetUserAsync(User);
        // AsSplitQuery loads each included collection in its own round trip instead of one joined
        // result multiplied across TransferItems and Waypoints.
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
                .ThenInclude(l => l.LocationType)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.Item)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.ItemTemplate)
            .Include(t => t.Waypoints)
                .ThenInclude(w => w.Location)
            .Include(t => t.InitiatedBy)
            .Include(t => t.CompletedBy)
            .Include(t => t.Job)
                .ThenInclude(j => j.Customer)
            .Include(t => t.SalesOrder)
            .AsSplitQuery()
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
            
        // Manually load Item entities for TransferItems if needed
        if (transfer != null && transfer.TransferItems != null)
        {
            // Only transfer items with an ItemId take part; this id list becomes an IN filter in
            // the item query.
            var itemIds = transfer.TransferItems
                .Where(ti => ti.ItemId.HasValue)
                .Select(ti => ti.ItemId.Value)
                .ToList();
                
            // Query filters are switched off so items they would hide still load, and the
            // organization check is written out by hand because those filters no longer apply. The
            // result is keyed by item id.
            var itemDictionary = await _context.Items
                .IgnoreQueryFilters() // Ignore all query filters
                .Where(i => itemIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId)
                .Include(i => i.Properties)
                .Include(i => i.Location)
                .Include(i => i.Bundle)
                .ToDictionaryAsync(i => i.Id);
                
            // A transfer item whose id is not in the dictionary keeps whatever Item the first
            // query loaded, so ti.Item may still be null afterwards.
            foreach (var ti in transfer.TransferItems)
            {
                if (ti.ItemId.HasValue && itemDictionary.TryGetValue(ti.ItemId.Value, out var item))
                {
                    ti.Item = item;
                }
            }
            
            // Group transfer items by BundleId (null for items not in a bundle)
            ViewData["BundleGroups"] = transfer.TransferItems
                .Where(ti => ti.Item != null) // Skip items that couldn't be loaded
                .GroupBy(ti => ti.Item.BundleId)
                .ToList();
        }

        // This check comes after the item block, which guards on transfer itself, so a missing
        // transfer reaches this point untouched.
        if (transfer == null)
        {
            return NotFound();
        }
        
        // Get parent-child location paths
        ViewData["SourceLocationPath"] = transfer.SourceLocation != null ? 
            await _locationPathHelper.GetFullPathAsync(transfer.SourceLocation) : "None";
            
        // Check if destination is a customer location
        if (transfer.DestinationLocation != null)
        {
            // Computed before the customer check so both non-customer branches can fall back to
            // the plain hierarchy path.
            var destinationLocationPath = await _locationPathHelper.GetFullPathAsync(transfer.DestinationLocation);
            
            // Check if this is a customer address location
            if (transfer.DestinationLocation.Name.StartsWith("Customer:"))
            {
                // Substring(10) drops the ten characters of "Customer: ", and Split with a count
                // of 2 cuts only at the first " - ". For example, "Customer: Acme - Main - Dock"
                // gives "Acme" and "Main - Dock".
                var parts = transfer.DestinationLocation.Name.Substring(10).Split(" - ", 2); // Remove "Customer: " prefix
                if (parts.Length == 2)
                {
                    var customerName = parts[0];
                    var addressName = parts[1];
                    
                    // Try to find the actual customer address
                    CustomerAddress customerAddress = null;
                    // The delivery address of the transfer's sales order is the only source tried
                    // for a full customer address.
                    if (transfer.SalesOrderId.HasValue)
                    {
                        var salesOrder = await _context.SalesOrders
                            .Include(so => so.DeliveryAddress)
                            .FirstOrDefaultAsync(so => so.Id == transfer.SalesOrderId);
                            
                        if (salesOrder?.DeliveryAddress != null)
                        {
                            customerAddress = salesOrder.DeliveryAddress;
                        }
                    }
                    
                    // If we found the customer address, use that data
                    if (customerAddress != null)
                    {
                        // Builds two lines: the street with an optional ", Address2" appended,
                        // then a newline and "City, State PostalCode".
                        var customerAddressInfo = customerAddress.Address;
                        if (!string.IsNullOrEmpty(customerAddress.Address2))
                        {
                            customerAddressInfo += ", " + customerAddress.Address2;
                        }
                        customerAddressInfo += $"\n{customerAddress.City}, {customerAddress.State} {customerAddress.PostalCode}";
                        
                        ViewData["DestinationLocationPath"] = $"{customerName} - {addressName}";
                        ViewData["DestinationIsCustomer"] = true;
                        ViewData["CustomerName"] = customerName;
                        ViewData["AddressName"] = addressName;
                        ViewData["CustomerAddress"] = customerAddressInfo;
                    }
                    else
                    {
                        // Fall back to using location address if available
                        if (!string.IsNullOrEmpty(transfer.DestinationLocation.Address))
                        {
                            // All three customer branches set the same name fields and differ only
                            // in where CustomerAddress comes from; this one uses the location's
                            // own Address text.
                            ViewData["DestinationLocationPath"] = $"{customerName} - {addressName}";
                            ViewData["DestinationIsCustomer"] = true;
                            ViewData["CustomerName"] = customerName;
                            ViewData["AddressName"] = addressName;
                            ViewData["CustomerAddress"] = transfer.DestinationLocation.Address;
                        }
                        else
                        {
                            // Use basic info only
                            ViewData["DestinationLocationPath"] = $"{customerName} - {addressName}";
                            ViewData["DestinationIsCustomer"] = true;
                            ViewData["CustomerName"] = customerName;
                            ViewData["AddressName"] = addressName;
                            // Don't set CustomerAddress - let the view show a placeholder message
                        }
                    }
                }
                else
                {
                    // A "Customer:" name without " - " yields a single part and is shown as an
                    // ordinary hierarchy path.
                    ViewData["DestinationLocationPath"] = destinationLocationPath;
                }
            }
            else
            {
                ViewData["DestinationLocationPath"] = destinationLocationPath;
            }
        }
        else
        {
            ViewData["DestinationLocationPath"] = "None";
        }
        
        // Add location paths for items
        if (transfer.TransferItems != null)
        {
            // Keyed by ItemId, so several transfer items pointing at one item share one entry.
            // Items without a loaded Location get no key, so the view can meet ids absent from
            // this dictionary.
            var itemLocationPaths = new Dictionary<int, string>();
            foreach (var item in transfer.TransferItems)
            {
                if (item.ItemId.HasValue)
                {
                    if (item.Item?.Location != null)
                    {
                        var fullPath = await _locationPathHelper.GetFullPathAsync(item.Item.Location);
                        itemLocationPaths[item.ItemId.Value] = fullPath;
                    }
                }
            }
            ViewData["ItemLocationPaths"] = itemLocationPaths;
        }
        
        // Get all locations for items view with hierarchy
        var locations = await _context.Locations
            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
            .OrderBy(l => l.Name)
            .ToListAsync();
        
        // Calculate full paths for each location
        var locationsWithPaths = new List<(int Id, string Path)>();
        // Makes one path lookup per active location in the organization. The later sort is by full
        // path, and because OrderBy is stable, equal paths keep the name order from the query.
        foreach (var location in locations)
        {
            var path = await _locationPathHelper.GetFullPathAsync(location);
            locationsWithPaths.Add((location.Id, path));
        }
        
        // Pass sorted locations with paths to the view
        ViewData["AllLocations"] = locationsWithPaths.OrderBy(l => l.Path).ToList();
        
        // Check if this is a sales order transfer
        if (transfer.SalesOrderId.HasValue && transfer.TransferItems != null)
        {
            // Group items by product (name, template, location) and sales order item
            var groupedItems = transfer.TransferItems
                .Where(ti => ti.Item != null)
                .GroupBy(ti => new { 
                    Name = ti.Item.Name,
                    TemplateId = ti.Item.TemplateId,
                    LocationId = ti.Item.LocationId,
                    BundleId = ti.Item.BundleId, // Also group by bundle
                    SalesOrderItemId = ti.SalesOrderItemId
                })
                .Select(g => new { 
                    Name = g.Key.Name, 
                    TemplateId = g.Key.TemplateId,
                    LocationId = g.Key.LocationId,
                    BundleId = g.Key.BundleId,
                    SalesOrderItemId = g.Key.SalesOrderItemId,
                    Items = g.ToList(), 
                    Count = g.Sum(ti => ti.Quantity) 
                })
                .ToList();
            
            // Each group joins transfer items that share name, template, location, bundle and
            // sales order item, and transfer items with no loaded Item are left out. Count sums
            // Quantity rather than counting rows, so two rows with quantities 3 and 2 give 5.
            // GroupedTransferItems is present only when IsSalesOrderTransfer is true.
            ViewData["GroupedTransferItems"] = groupedItems;
            ViewData["IsSalesOrderTransfer"] = true;
        }
        else
        {
            ViewData["IsSalesOrderTransfer"] = false;
        }
        
        // The transfer is the model; everything else the view uses travels in the ViewData entries
        // set above.
        return View(transfer);
    }

    /// <summary>
    /// A fixed attribute route that answers GET with a constant JSON success object and reads no
    /// data.
    /// </summary>
    [HttpGet]
    [Route("/LocationTransfers/TestApi")]
    public IActionResult TestApi()
    {
        return Json(new { success = true, message = "API is working" });
    }

    /// <summary>
    /// Returns the ids of every descendant of parentId depth first, each child followed by its own
    /// descendants; parentId itself is not included. If 1 has children 2 and 3, and 2 has child 4,
    /// the result is [2, 4, 3] when 2 precedes 3 in the list. Each level rescans the whole list.
    /// Parent links must not form a cycle, or the recursion does not end.
    /// </summary>
    private List<int> GetChildLocationIds(int parentId, List<Location> allLocations)
    {
        var result = new List<int>();
        
        var childLocations = allLocations
            .Where(l => l.ParentLocationId == parentId)
            .ToList();
        
        foreach (var child in childLocations)
        {
            result.Add(child.Id);
            result.AddRange(GetChildLocationIds(child.Id, allLocations));
        }
        
        return result;
    }

    /// <summary>
    /// Records each descendant's depth in hierarchy, giving direct children the value of level and
    /// adding one per generation. With the same tree and level 0, it stores 2 as 0, 4 as 1 and 3 as
    /// 0. Existing keys are overwritten, and a cycle in parent links would recurse without end.
    /// </summary>
    private void BuildLocationHierarchy(int parentId, List<Location> allLocations, 
        Dictionary<int, int> hierarchy, int level)
    {
        var children = allLocations.Where(l => l.ParentLocationId == parentId).ToList();
        
        foreach (var child in children)
        {
            hierarchy[child.Id] = level;
            BuildLocationHierarchy(child.Id, allLocations, hierarchy, level + 1);
        }
    }

}
