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
    /// Renders one transfer for the caller's organization. The id must belong to that organization,
    /// or the result is 404, the same as a missing id.
    /// </summary>
    public async Task<IActionResult> Details(int? id, string returnUrl = null)
    {
        if (id == null)
        {
            return NotFound();
        }

        // An explicit returnUrl wins. Without one, a back link is set only when the request came
        // from a page whose referer contains "/Home". Otherwise ReturnUrl stays unset and the view
        // chooses its own default.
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

        var user = await _userManager.GetUserAsync(User);
        // The org filter in this query keeps a transfer from another organization from loading,
        // even when its id is guessed. AsSplitQuery runs each Include chain as its own query,
        // which avoids one wide join across many collections.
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
            // This gathers the ids of the loaded items so they can be fetched again below.
            // Transfer lines with no ItemId are skipped here, so they never get an Item attached.
            var itemIds = transfer.TransferItems
                .Where(ti => ti.ItemId.HasValue)
                .Select(ti => ti.ItemId.Value)
                .ToList();
                
            // Query filters are turned off so that items the global filters would hide can still
            // be shown on a past transfer. Because the filters are off, the organization check has
            // to be repeated here. Removing it would let items from other organizations attach.
            var itemDictionary = await _context.Items
                .IgnoreQueryFilters() // Ignore all query filters
                .Where(i => itemIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId)
                .Include(i => i.Properties)
                .Include(i => i.Location)
                .Include(i => i.Bundle)
                .ToDictionaryAsync(i => i.Id);
                
            // This swaps in the fuller Item, which carries Properties, Location and Bundle. A line
            // whose item was not found keeps whatever the Include above loaded, which may be null.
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

        // This check runs after the item loading step, which is itself guarded against a null
        // transfer. Every access below this point assumes a non-null transfer.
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
            // The path is worked out before the customer check. It is used when the name does not
            // split into customer and address, and when the destination is not a customer
            // location.
            var destinationLocationPath = await _locationPathHelper.GetFullPathAsync(transfer.DestinationLocation);
            
            // Check if this is a customer address location
            if (transfer.DestinationLocation.Name.StartsWith("Customer:"))
            {
                // Split is capped at two parts, so only the first " - " separates the customer
                // from the address. For example, "Customer: Acme - Main - Rear" gives "Acme" and
                // "Main - Rear". A name with no " - " yields one part and falls back to the plain
                // path.
                var parts = transfer.DestinationLocation.Name.Substring(10).Split(" - ", 2); // Remove "Customer: " prefix
                if (parts.Length == 2)
                {
                    var customerName = parts[0];
                    var addressName = parts[1];
                    
                    // Try to find the actual customer address
                    CustomerAddress customerAddress = null;
                    // A real address is looked up only through the transfer's sales order.
                    // Non-sales-order transfers go straight to the location Address fallback.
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
                        // This builds two lines: the street, with Address2 after a comma, then
                        // "City, State Postal". For example, "1 Main St, Unit 4\nSpringfield, IL
                        // 62701".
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
                            // CustomerAddress is left unset on purpose in this branch. The view
                            // must treat its absence as "no address known".
                            ViewData["DestinationIsCustomer"] = true;
                            ViewData["CustomerName"] = customerName;
                            ViewData["AddressName"] = addressName;
                            // Don't set CustomerAddress - let the view show a placeholder message
                        }
                    }
                }
                else
                {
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
            // This map is keyed by ItemId, so two transfer lines for the same item share one
            // entry. Items that have no loaded Location get no entry.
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
            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == EntityStatus.Active)
            .OrderBy(l => l.Name)
            .ToListAsync();
        
        // Calculate full paths for each location
        var locationsWithPaths = new List<(int Id, string Path)>();
        // One path lookup runs per active location in the organization, so this loop grows with
        // the size of the organization.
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
            
            // The count for each group is the sum of Quantity, not the number of lines. For
            // example, lines with quantities 1, 2 and 1 in one group give 4. Lines for the same
            // product still split into separate groups when the location, bundle or sales order
            // item differs.
            ViewData["GroupedTransferItems"] = groupedItems;
            ViewData["IsSalesOrderTransfer"] = true;
        }
        else
        {
            // This is always set, so the view can read it without a null check.
            ViewData["IsSalesOrderTransfer"] = false;
        }
        
        return View(transfer);
    }

    /// <summary>
    /// This is a fixed reply that lets a browser check that the controller's routes respond.
    /// </summary>
    [HttpGet]
    [Route("/LocationTransfers/TestApi")]
    public IActionResult TestApi()
    {
        return Json(new { success = true, message = "API is working" });
    }

    /// <summary>
    /// This returns the given location and all of its active descendants in the user's
    /// organization, along with a depth map. The locationId itself is always listed in locationIds,
    /// even when it is not an active location of this organization. In that case it simply finds no
    /// match below.
    /// </summary>
    [HttpGet]
    [Route("/LocationTransfers/GetLocationTree")]
    public async Task<IActionResult> GetLocationTree(int locationId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user?.OrganizationId == null)
            {
                return BadRequest(new { error = "User not associated with an organization" });
            }

            // Get all locations in the organization
            var allLocations = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == EntityStatus.Active)
                .OrderBy(l => l.Name)
                .ToListAsync();

            // Build parent-child relationships
            var locationIds = new List<int> { locationId };
            // The descendants are taken from the in-memory list. Children of inactive locations
            // are therefore never reached, because the inactive parent is not in allLocations.
            var childIds = GetChildLocationIds(locationId, allLocations);
            locationIds.AddRange(childIds);

            // Get location details with paths
            var locations = new List<object>();
            foreach (var loc in allLocations.Where(l => locationIds.Contains(l.Id)))
            {
                var path = await _locationPathHelper.GetFullPathAsync(loc);
                locations.Add(new
                {
                    id = loc.Id,
                    name = loc.Name,
                    path = path,
                    type = loc.LocationType?.Name,
                    parentId = loc.ParentLocationId
                });
            }

            return Json(new
            {
                parentId = locationId,
                locations = locations,
                hierarchy = BuildLocationHierarchy(locationId, allLocations)
            });
        }
        catch (Exception ex)
        {
            // Any failure comes back as a 400 carrying the exception message.
            return BadRequest(new { error = ex.Message });
        }
    }

/// <summary>
/// This lists the items, bundles, consumables and kits at a location. When includeChildLocations
/// and includeAllDescendants are both false, locationIds stays empty and every list comes back
/// empty. jobId is not used as a value here; it only selects the job variant of the bundle and kit
/// filters.
/// </summary>
[HttpGet]
    [Route("/LocationTransfers/GetLocationItems")]
    public async Task<IActionResult> GetLocationItems(int locationId, bool includeChildLocations = true, bool includeAllDescendants = false, int? jobId = null)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user?.OrganizationId == null)
            {
                return BadRequest(new { error = "User not associated with an organization" });
            }

            // Build location filter based on parameters
            List<int> locationIds = new List<int>();

            // Add parent location if includeChildLocations OR includeAllDescendants is true
            if (includeChildLocations || includeAllDescendants)
            {
                // The parent is added only when at least one flag is set.
                locationIds.Add(locationId);
            }

            if (includeAllDescendants)
            {
                // Get ALL descendants regardless of depth using recursive query
                var allDescendantIds = await _context.Locations
                    .Where(l => l.ParentLocationId == locationId && l.Status == EntityStatus.Active)
                    .Select(l => l.Id)
                    .ToListAsync();

                locationIds.AddRange(allDescendantIds);

                // This repeats a breadth-first expansion until a pass adds nothing new. Because
                // ids already in the list are excluded, a parent loop cannot make this run
                // forever. Each pass is one database round trip per level of depth.
                int previousCount;
                do
                {
                    previousCount = locationIds.Count;

                    // Get child locations of the child locations (recursive)
                    var moreChildLocations = await _context.Locations
                        .Where(l => l.ParentLocationId != null &&
                                   locationIds.Contains((int)l.ParentLocationId) &&
                                   !locationIds.Contains(l.Id) &&
                                   l.Status == EntityStatus.Active)
                        .Select(l => l.Id)
                        .ToListAsync();

                    locationIds.AddRange(moreChildLocations);

                } while (locationIds.Count > previousCount); // Continue until no new locations found
            }
            else if (includeChildLocations)
            {
                // Get direct child locations only (original behavior)
                var childLocations = await _context.Locations
                    .Where(l => l.ParentLocationId == locationId && l.Status == EntityStatus.Active)
                    .Select(l => l.Id)
                    .ToListAsync();

                // Only the first level is added here; grandchildren are not included.
                locationIds.AddRange(childLocations);
            }

            // Get location details with paths for all included locations
            var locations = new List<object>();
            // The organization filter is applied at this step. The descendant ids above were
            // collected without it, so locations from other organizations drop out of this list.
            var locationEntities = await _context.Locations
                .Where(l => locationIds.Contains(l.Id) && l.OrganizationId == user.OrganizationId)
                .ToListAsync();

            foreach (var loc in locationEntities)
            {
                var path = await _locationPathHelper.GetFullPathAsync(loc);
                locations.Add(new
                {
                    id = loc.Id,
                    name = loc.Name,
                    path = path,
                    type = loc.LocationType?.Name,
                    parentId = loc.ParentLocationId,
                    isParent = loc.Id == locationId // Mark the original parent location
                });
            }

            // Get items from all included locations (excluding rejected items)
            var items = await _context.Items
                .Where(i => locationIds.Contains(i.LocationId.Value) &&
                           i.OrganizationId == user.OrganizationId &&
                           (i.Status == ItemStatus.InStock ||
                            i.Status == ItemStatus.Deployed ||
                            i.Status == ItemStatus.Repair))
                .Include(i => i.LocationType)
                .Include(i => i.Template)
                .Include(i => i.Location)
                .ToListAsync();

            // Get bundles - exclude bundles that will have their contents shown in bundle contents section
            List<Bundle> bundles;
            // Job lookups keep bundles that contain deployed items. Location lookups drop those
            // bundles. Both drop bundles that hold any rejected or scrapped item.
            if (jobId.HasValue)
            {
                // For job transfers, only show deployed bundles (used on job)
                bundles = await _context.Bundles
                    .Where(b => locationIds.Contains(b.LocationId ?? 0) &&
                               b.OrganizationId == user.OrganizationId &&
                               b.Status == EntityStatus.Active &&
                               (b.Status == EntityStatus.Active || b.Status == EntityStatus.Repair) &&
                               !b.Items.Any(i => i.Status == ItemStatus.Rejected) &&
                               !b.Items.Any(i => i.Status == ItemStatus.Scrapped)) // Exclude bundles with scrapped items
                    .Include(b => b.Location)
                    .Include(b => b.Items)
                        .ThenInclude(i => i.Template)
                    .ToListAsync();
            }
            else
            {
                // For location transfers, exclude bundles that will have their contents shown in bundle contents section
                bundles = await _context.Bundles
                    .Where(b => locationIds.Contains(b.LocationId ?? 0) &&
                               b.OrganizationId == user.OrganizationId &&
                               b.Status == EntityStatus.Active &&
                               (b.Status == EntityStatus.Active || b.Status == EntityStatus.Repair) &&
                               !b.Items.Any(i => i.Status == ItemStatus.Deployed) &&
                               !b.Items.Any(i => i.Status == ItemStatus.Rejected) &&
                               !b.Items.Any(i => i.Status == ItemStatus.Scrapped)) // Exclude bundles with scrapped items
                    .Include(b => b.Location)
                    .Include(b => b.Items)
                        .ThenInclude(i => i.Template)
                    .ToListAsync();
            }

            // Get consumables from all included locations
            var consumables = await _context.Consumables
                .Where(c => c.OrganizationId == user.OrganizationId &&
                           locationIds.Contains(c.LocationId ?? 0) &&
                           c.Status == EntityStatus.Active &&
                           c.Quantity > 0)
                .Include(c => c.Product)
                .ThenInclude(p => p.Category)
                .Include(c => c.Product.Brand)
                .Include(c => c.Location)
                .ToListAsync();

            // Get kits from all included locations
            List<Kit> kits;
            // Kits are kept only if at least one member item is neither scrapped nor rejected. A
            // kit whose items are all gone does not appear.
            if (jobId.HasValue)
            {
                // For job transfers, only show deployed kits (used on job)
                kits = await _context.Kits
                    .Where(k => k.OrganizationId == user.OrganizationId &&
                               locationIds.Contains(k.LocationId ?? 0) &&
                               k.Status == EntityStatus.Active &&
                               (k.Status == EntityStatus.Active || k.Status == EntityStatus.Repair || k.Status == EntityStatus.Damaged || k.Status == EntityStatus.Deployed) &&
                               k.KitItems.Any(ki => ki.Item != null &&
                                                   ki.Item.Status != ItemStatus.Scrapped &&
                                                   ki.Item.Status != ItemStatus.Rejected))
                    .Include(k => k.Location)
                    .Include(k => k.KitItems)
                        .ThenInclude(ki => ki.Item)
                        .ThenInclude(i => i.Template)
                    .ToListAsync();
            }
            else
            {
                // For location transfers, only show active and damaged kits
                kits = await _context.Kits
                    .Where(k => k.OrganizationId == user.OrganizationId &&
                               locationIds.Contains(k.LocationId ?? 0) &&
                               ((k.Status == EntityStatus.Active) ||
                                (k.Status == EntityStatus.Repair) ||
                                (k.Status == EntityStatus.Damaged)) &&
                               k.KitItems.Any(ki => ki.Item != null &&
                                                   ki.Item.Status != ItemStatus.Scrapped &&
                                                   ki.Item.Status != ItemStatus.Rejected))
                    .Include(k => k.Location)
                    .Include(k => k.KitItems)
                        .ThenInclude(ki => ki.Item)
                        .ThenInclude(i => i.Template)
                    .ToListAsync();
            }

            // The items, bundles, consumables and kits lists come back sorted only by the
            // database's natural order. The counts reflect the lists after filtering.
            return Json(new
            {
                locationId = locationId,
                locations = locations,
                items = items.Select(i => new
                {
                    name = i.Name,
                    id = i.Id,
                    templateId = i.TemplateId,
                    modelNumber = i.Template?.ModelNumber,
                    serialNumber = i.SerialNumber,
                    status = i.Status.ToString(),
                    locationId = i.LocationId,
                    locationName = i.Location?.Name
                }),
                bundles = bundles.Select(b => new
                {
                    name = b.Name,
                    id = b.Id,
                    barcode = b.Barcode,
                    locationId = b.LocationId,
                    locationName = b.Location?.Name,
                    itemCount = b.Items.Count,
                    status = b.Status.ToString(),
                    items = b.Items.Select(item => new
                    {
                        name = item.Name,
                        id = item.Id,
                        templateId = item.TemplateId,
                        modelNumber = item.Template?.ModelNumber,
                        serialNumber = item.SerialNumber,
                        status = item.Status.ToString()
                    })
                }),
                consumables = consumables.Select(c => new
                {
                    name = c.Product.Name,
                    id = c.Id,
                    productId = c.ProductId,
                    category = c.Product.Category.Name,
                    brand = c.Product.Brand?.Name,
                    quantity = c.Quantity,
                    locationId = c.LocationId,
                    locationName = c.Location?.Name
                }),
                kits = kits.Select(k => new {
                    name = k.Name,
                    id = k.Id,
                    barcode = k.Barcode,
                    locationId = k.LocationId,
                    locationName = k.Location?.Name,
                    itemCount = k.KitItems.Count,
                    status = k.Status.ToString(),
                    items = k.KitItems.Select(ki => new {
                        name = ki.Item.Name,
                        id = ki.Item.Id,
                        templateId = ki.Item.TemplateId,
                        modelNumber = ki.Item.Template?.ModelNumber,
                        serialNumber = ki.Item.SerialNumber,
                        status = ki.Item.Status.ToString()
                    })
                }),
                counts = new
                {
                    locations = locations.Count,
                    items = items.Count,
                    bundles = bundles.Count,
                    consumables = consumables.Count,
                    kits = kits.Count
                }
            });
        }
        catch (Exception ex)
        {
            // Any failure comes back as a 400 carrying the exception message.
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// This splits the contents of a location into what is already on the job and what is available
    /// to add. Unlike the lookups above, errors here come back as a 200 JSON with an error field,
    /// so callers must check for that field.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetJobItemsForLocation(int jobId, int locationId, bool includeChildLocations = true)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user?.OrganizationId == null)
            {
                return Json(new { error = "User not associated with an organization" });
            }

            // jobId 0 is treated as "no job selected" rather than as an id to look up.
            if (jobId == 0)
            {
                return Json(new { error = "No job selected" });
            }

            // Build location filter - always include the parent location
            var locationIds = new List<int> { locationId };

            if (includeChildLocations)
            {
                // The children come only from active locations of this organization. The given
                // locationId stays in the list whether or not it qualifies.
                var childIds = GetChildLocationIds(locationId, await _context.Locations
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == EntityStatus.Active)
                    .ToListAsync());
                locationIds.AddRange(childIds);
            }

            // Get location details with paths
            var locations = new List<object>();
            foreach (var locId in locationIds)
            {
                // This costs one lookup per location id. Ids from another organization are
                // skipped, so the locations list can be shorter than locationIds.
                var loc = await _context.Locations.FindAsync(locId);
                if (loc != null && loc.OrganizationId == user.OrganizationId)
                {
                    var path = await _locationPathHelper.GetFullPathAsync(loc);
                    locations.Add(new
                    {
                        id = loc.Id,
                        name = loc.Name,
                        path = path,
                        type = loc.LocationType?.Name,
                        parentId = loc.ParentLocationId,
                        isParent = loc.Id == locationId
                    });
                }
            }

            // Get job details including accessories stored in Notes/InternalNotes
            var job = await _context.Jobs
                .Include(j => j.AssignedItems)
                    .ThenInclude(ai => ai.Item)
                    .ThenInclude(i => i.Template)
                .Include(j => j.AssignedItems)
                    .ThenInclude(ai => ai.Item)
                    .ThenInclude(i => i.Location)
                .Include(j => j.AssignedBundles)
                    .ThenInclude(ab => ab.Bundle)
                    .ThenInclude(b => b.Items)
                    .ThenInclude(i => i.Template)
                    .ThenInclude(t => t.Product)
                .Include(j => j.AssignedBundles)
                    .ThenInclude(ab => ab.Bundle)
                    .ThenInclude(b => b.Location)
                .Include(j => j.AssignedConsumables)
                    .ThenInclude(ac => ac.Consumable)
                    .ThenInclude(c => c.Product)
                .Include(j => j.AssignedKits)
                    .ThenInclude(ak => ak.Kit)
                    .ThenInclude(k => k.KitItems)
                    .ThenInclude(ki => ki.Item)
                    .ThenInclude(i => i.Template)
                    .ThenInclude(t => t.Product)
                .Include(j => j.AssignedKits)
                    .ThenInclude(ak => ak.Kit)
                    .ThenInclude(k => k.Location)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);

            // A job from another organization reads as "Job not found".
            if (job == null)
            {
                return Json(new { error = "Job not found" });
            }

            // Filter assigned items to those currently at the selected location
            var itemsAtLocation = job.AssignedItems
                .Where(ai => ai.Item != null && locationIds.Contains(ai.Item.LocationId.Value))
                .ToList();

            // Get items from all included locations (excluding those on the job)
            var itemsOnJobIds = itemsAtLocation.Select(ai => ai.Item.Id).ToHashSet();
            // Items already assigned to the job at these locations are excluded, so an item shows
            // in jobItems or in availableItems, never in both.
            var items = await _context.Items
                .Where(i => locationIds.Contains(i.LocationId.Value) &&
                           i.OrganizationId == user.OrganizationId &&
                           i.IsActive &&
                           !itemsOnJobIds.Contains(i.Id) &&
                           (i.Status == ItemStatus.InStock ||
                            i.Status == ItemStatus.Deployed ||
                            i.Status == ItemStatus.Repair))
                .Include(i => i.LocationType)
                .Include(i => i.Template)
                .Include(i => i.Location)
                .ToListAsync();

            // Get bundles from all included locations (excluding those on the job)
            // Exclude bundles that will have their contents shown in bundle contents section
            var bundlesOnJobIds = job.AssignedBundles.Select(ab => ab.BundleId).ToHashSet();
            // Bundles already on the job are excluded, as are bundles that hold any deployed or
            // rejected item.
            var bundles = await _context.Bundles
                .Where(b => locationIds.Contains(b.LocationId ?? 0) &&
                           b.OrganizationId == user.OrganizationId &&
                           b.Status == EntityStatus.Active &&
                           !bundlesOnJobIds.Contains(b.Id) &&
                           (b.Status == EntityStatus.Active || b.Status == EntityStatus.Repair) &&
                           !b.Items.Any(i => i.Status == ItemStatus.Deployed) &&
                           !b.Items.Any(i => i.Status == ItemStatus.Rejected))
                .Include(b => b.Location)
                .Include(b => b.Items)
                    .ThenInclude(i => i.Template)
                .ToListAsync();

            // Get consumables from all included locations (excluding those on the job)
            var consumablesOnJobIds = job.AssignedConsumables.Select(ac => ac.ConsumableId).ToHashSet();
            // Only consumables with stock left are offered. A consumable already assigned to the
            // job is never listed as available, whatever quantity remains.
            var consumables = await _context.Consumables
                .Where(c => c.OrganizationId == user.OrganizationId &&
                           locationIds.Contains(c.LocationId ?? 0) &&
                           c.Status == EntityStatus.Active &&
                           c.Quantity > 0 &&
                           !consumablesOnJobIds.Contains(c.Id))
                .Include(c => c.Location)
                .Include(c => c.Product)
                .ThenInclude(p => p.Category)
                .Include(c => c.Product.Brand)
                .ToListAsync();

            // Get kits from all included locations (excluding those on the job)
            var kitsOnJobIds = job.AssignedKits.Select(ak => ak.KitId).ToHashSet();
            // Kits already on the job are excluded, and so are kits with no usable member item.
            var kits = await _context.Kits
                .Where(k => k.OrganizationId == user.OrganizationId &&
                           locationIds.Contains(k.LocationId ?? 0) &&
                           k.Status == EntityStatus.Active &&
                           !kitsOnJobIds.Contains(k.Id) &&
                           k.KitItems.Any(ki => ki.Item != null &&
                                               ki.Item.Status != ItemStatus.Scrapped &&
                                               ki.Item.Status != ItemStatus.Rejected))
                .Include(k => k.Location)
                .Include(k => k.KitItems)
                    .ThenInclude(ki => ki.Item)
                    .ThenInclude(i => i.Template)
                .ToListAsync();


            // jobBundles, jobConsumables and jobKits are limited to these locations. The jobItems
            // list shown here is not filtered by location, while its count below is.
            return Json(new
            {
                jobId = jobId,
                jobNumber = job.JobNumber,
                locationId = locationId,
                locations = locations,
                jobItems = job.AssignedItems.Select(ai => new
                {
                    name = ai.Item.Name,
                    id = ai.Item.Id,
                    templateId = ai.Item.TemplateId,
                    modelNumber = ai.Item.Template?.ModelNumber,
                    serialNumber = ai.Item.SerialNumber,
                    status = ai.Item.Status.ToString(),
                    locationId = ai.Item.LocationId,
                    locationName = ai.Item.Location?.Name
                }),
                jobBundles = job.AssignedBundles.Where(ab => ab.Bundle.LocationId.HasValue &&
                                                            locationIds.Contains(ab.Bundle.LocationId.Value))
                .Select(ab => new {
                    name = ab.Bundle.Name,
                    id = ab.Bundle.Id,
                    barcode = ab.Bundle.Barcode,
                    locationId = ab.Bundle.LocationId,
                    locationName = ab.Bundle.Location?.Name,
                    itemCount = ab.Bundle.Items.Count,
                    items = ab.Bundle.Items.Select(item => new {
                        name = item.Name,
                        id = item.Id,
                        templateId = item.TemplateId,
                        modelNumber = item.Template?.ModelNumber,
                        serialNumber = item.SerialNumber,
                        status = item.Status.ToString()
                    })
                }),
                jobConsumables = job.AssignedConsumables.Where(ac => ac.Consumable.LocationId.HasValue &&
                                                                     locationIds.Contains(ac.Consumable.LocationId.Value))
                .Select(ac => new
                {
                    name = ac.Consumable.Product.Name,
                    id = ac.Consumable.Id,
                    productId = ac.Consumable.ProductId,
                    category = ac.Consumable.Product.Category.Name,
                    brand = ac.Consumable.Product.Brand?.Name,
                    quantity = ac.Quantity,
                    locationId = ac.Consumable.LocationId,
                    locationName = ac.Consumable.Location?.Name
                }),
                jobKits = job.AssignedKits.Where(ak => ak.Kit.LocationId.HasValue &&
                                                      locationIds.Contains(ak.Kit.LocationId.Value))
                .Select(ak => new {
                    name = ak.Kit.Name,
                    id = ak.Kit.Id,
                    barcode = ak.Kit.Barcode,
                    locationId = ak.Kit.LocationId,
                    locationName = ak.Kit.Location?.Name,
                    itemCount = ak.Kit.KitItems.Count,
                    items = ak.Kit.KitItems.Select(ki => new {
                        name = ki.Item.Name,
                        id = ki.Item.Id,
                        templateId = ki.Item.TemplateId,
                        modelNumber = ki.Item.Template?.ModelNumber,
                        serialNumber = ki.Item.SerialNumber,
                        status = ki.Item.Status.ToString()
                    })
                }),
                availableItems = items.Select(i => new
                {
                    name = i.Name,
                    id = i.Id,
                    templateId = i.TemplateId,
                    modelNumber = i.Template?.ModelNumber,
                    serialNumber = i.SerialNumber,
                    status = i.Status.ToString(),
                    locationId = i.LocationId,
                    locationName = i.Location?.Name
                }),
                availableBundles = bundles.Select(b => new
                {
                    name = b.Name,
                    id = b.Id,
                    barcode = b.Barcode,
                    locationId = b.LocationId,
                    locationName = b.Location?.Name,
                    itemCount = b.Items.Count,
                    status = b.Status.ToString(),
                    items = b.Items.Select(item => new
                    {
                        name = item.Name,
                        id = item.Id,
                        templateId = item.TemplateId,
                        modelNumber = item.Template?.ModelNumber,
                        serialNumber = item.SerialNumber,
                        status = item.Status.ToString()
                    })
                }),
                availableConsumables = consumables.Select(c => new
                {
                    name = c.Product.Name,
                    id = c.Id,
                    productId = c.ProductId,
                    category = c.Product.Category?.Name,
                    brand = c.Product.Brand?.Name,
                    quantity = c.Quantity,
                    locationId = c.LocationId,
                    locationName = c.Location?.Name
                }),
                availableKits = kits.Select(k => new {
                    name = k.Name,
                    id = k.Id,
                    barcode = k.Barcode,
                    locationId = k.LocationId,
                    locationName = k.Location?.Name,
                    itemCount = k.KitItems.Count,
                    status = k.Status.ToString(),
                    items = k.KitItems.Select(ki => new {
                        name = ki.Item.Name,
                        id = ki.Item.Id,
                        templateId = ki.Item.TemplateId,
                        modelNumber = ki.Item.Template?.ModelNumber,
                        serialNumber = ki.Item.SerialNumber,
                        status = ki.Item.Status.ToString()
                    })
                }),
                // Job accessories parsed from Notes and InternalNotes
                jobAccessories = GetJobAccessories(job),
                counts = new
                {
                    jobItems = job.AssignedItems.Count(ai => ai.Item.LocationId.HasValue && locationIds.Contains(ai.Item.LocationId.Value)),
                    jobBundles = job.AssignedBundles.Count(ab => ab.Bundle.LocationId.HasValue && locationIds.Contains(ab.Bundle.LocationId.Value)),
                    jobConsumables = job.AssignedConsumables.Count(ac => ac.Consumable.LocationId.HasValue && locationIds.Contains(ac.Consumable.LocationId.Value)),
                    jobKits = job.AssignedKits.Count(ak => ak.Kit.LocationId.HasValue && locationIds.Contains(ak.Kit.LocationId.Value)),
                    availableItems = items.Count,
                    availableBundles = bundles.Count,
                    availableConsumables = consumables.Count,
                    availableKits = kits.Count
                }
            });
        }
        catch (Exception ex)
        {
            return Json(new { error = ex.Message });
        }
    }

    /// <summary>
    /// This returns every descendant of parentId found in allLocations, depth first, and never
    /// includes parentId itself. Any location not in the list ends the descent at that branch. The
    /// recursion depth equals the depth of the tree.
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
    /// This fills the hierarchy map with descendant id to depth, starting at the given level. For
    /// example, called with level 1, children map to 1 and grandchildren to 2. parentId itself is
    /// not added, and an id already present is overwritten.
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
