/*
 * Deletes a bundle template after checking what still refers to it, and prepares the form that
 * turns a template into a new bundle. Deletion counts the bundles and transfer templates in the
 * user's organization that point at the template and refuses with a TempData message while any
 * active ones remain. Otherwise, in one transaction, it removes the soft-deleted bundles
 * (detaching their items first), then the template's items with their properties and calculations,
 * then the template. The instantiate action loads the template tree, checks the organization and
 * builds a view model plus an indented location dropdown. The remaining helpers fill a parent-item
 * dropdown and walk parent chains to spot cycles.
 */
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class BundleTemplatesController : Controller
{
    /// <summary>
    /// Answers the POST of the Delete form under the action name "Delete" and rejects requests
    /// without a valid anti-forgery token.
    /// </summary>
    [HttpPost]
    [ActionName("Delete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteConfirmed(int id)
    {
        _logger.LogInformation($"DeleteConfirmed called for bundle template ID: {id}");

        // Get organization ID - REQUIRED for diagnostic queries
        var organizationId = await GetUserOrganizationId();

        // First check how many bundles (active AND deleted) are using this template
        var allBundlesUsingTemplate = await _context.Bundles
            .IgnoreQueryFilters()
            .Where(b => b.BundleTemplateId == id && b.OrganizationId == organizationId)
            .CountAsync();

        // This count has no IgnoreQueryFilters, so any global filters on Bundles still apply, and
        // the explicit IsDeleted test keeps it to active rows.
        var activeBundlesUsingTemplate = await _context.Bundles
            .Where(b => b.BundleTemplateId == id && !b.IsDeleted && b.OrganizationId == organizationId)
            .CountAsync();

        // The soft-deleted count is the difference of the two counts, e.g. 5 bundles in all with 2
        // active gives 3 to purge.
        var deletedBundlesUsingTemplate = allBundlesUsingTemplate - activeBundlesUsingTemplate;

        // Check if template is used by transfer templates
        var transferTemplatesUsingBundleTemplate = await _context.TransferTemplates
            .Where(t => t.BundleTemplateId == id && t.OrganizationId == organizationId)
            .CountAsync();

        // If there are any active bundles or transfer templates using this template, prevent deletion
        if (activeBundlesUsingTemplate > 0 || transferTemplatesUsingBundleTemplate > 0)
        {
            // The reasons are joined after this prefix, e.g. 2 active bundles and 1 transfer
            // template give "...referenced by: 2 active bundle(s), 1 transfer template(s)."
            var errorMessage = $"Cannot delete this bundle template because it is referenced by: ";
            var reasons = new List<string>();
            
            if (activeBundlesUsingTemplate > 0)
                reasons.Add($"{activeBundlesUsingTemplate} active bundle(s)");
            
            if (transferTemplatesUsingBundleTemplate > 0)
                reasons.Add($"{transferTemplatesUsingBundleTemplate} transfer template(s)");
            
            TempData["ErrorMessage"] = errorMessage + string.Join(", ", reasons) + ".";
            return RedirectToAction(nameof(Index));
        }

        // The template is loaded only after the reference checks and without an organization
        // filter; ownership is compared just below.
        var template = await _context.BundleTemplates
            .Include(t => t.Items)
                .ThenInclude(i => i.Properties!)
                    .ThenInclude(p => p.Calculations!)
            .FirstOrDefaultAsync(t => t.Id == id);

        if (template == null)
        {
            // An id with no template gets here only after the reference counts found nothing,
            // since those counts run first.
            return NotFound();
        }

        // Use the organizationId already fetched above
        if (template.OrganizationId != organizationId)
        {
            // A template from another organization is refused even though its id exists.
            return Forbid();
        }

        // An exception before the commit leaves the transaction uncommitted, and disposing it at
        // the end of the block rolls back every removal made inside it.
        try
        {
            // Use a transaction to ensure all deletions succeed or fail together
            using var transaction = await _context.Database.BeginTransactionAsync();

            // Step 1: Remove the soft-deleted bundles that use this template
            if (deletedBundlesUsingTemplate > 0)
            {
                // Soft-deleted rows are reloaded with query filters ignored so they can be tracked
                // and removed.
                var deletedBundlesList = await _context.Bundles
                    .IgnoreQueryFilters()
                    .Where(b => b.BundleTemplateId == id && b.IsDeleted && b.OrganizationId == organizationId)
                    .ToListAsync();

                foreach (var bundle in deletedBundlesList)
                {
                    // Clear item references to this bundle
                    var items = await _context.Items
                        .IgnoreQueryFilters()
                        .Where(i => i.BundleId == bundle.Id && i.OrganizationId == bundle.OrganizationId)
                        .ToListAsync();

                    // Items of the bundle are unlinked rather than deleted, so they survive the
                    // bundle's removal.
                    foreach (var item in items)
                    {
                        item.BundleId = null;
                    }

                    // Now remove the bundle
                    _context.Bundles.Remove(bundle);
                }

                // This save runs inside the transaction, so these removals are still undone if the
                // template deletion below fails.
                await _context.SaveChangesAsync();
            }

            // Step 2: Delete bundle template items and their associated properties/calculations
            foreach (var item in template.Items.ToList())
            {
                // Delete item properties and calculations
                if (item.Properties != null)
                {
                    // The loops iterate copies, because removing tracked entities can change the
                    // navigation collections while they are enumerated.
                    foreach (var property in item.Properties.ToList())
                    {
                        // Delete property calculations
                        if (property.Calculations != null)
                        {
                            foreach (var calculation in property.Calculations.ToList())
                            {
                                // Removal goes from calculations to properties to items to the
                                // template, children before their parents.
                                _context.PropertyCalculations.Remove(calculation);
                            }
                        }
                        
                        // Delete the property itself
                        _context.ItemProperties.Remove(property);
                    }
                }
                
                // Delete the template item
                _context.BundleTemplateItems.Remove(item);
            }

            // Step 3: Finally delete the template itself
            _context.BundleTemplates.Remove(template);
            
            // Save all deletions
            await _context.SaveChangesAsync();
            
            // Commit the transaction
            await transaction.CommitAsync();
            
            // The success message is set only after the commit has gone through.
            TempData["SuccessMessage"] = "Bundle template deleted successfully.";
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting bundle template {TemplateId}", id);
            // The exception text is shown to the user as well as being logged with the template
            // id.
            TempData["ErrorMessage"] = "An error occurred while deleting the template: " + ex.Message;
            return RedirectToAction(nameof(Index));
        }
    }

    // GET: BundleTemplates/Instantiate/5
    public async Task<IActionResult> Instantiate(int id)
    {
        // ParentTemplateItem is loaded as well so each item view model can carry its parent's
        // name.
        var template = await _context.BundleTemplates
            .Include(t => t.Items)
                .ThenInclude(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
            .Include(t => t.Items)
                .ThenInclude(i => i.ParentTemplateItem)
            .FirstOrDefaultAsync(t => t.Id == id);
            
        if (template == null)
        {
            return NotFound();
        }
            
        // The organization check follows the load, so an unknown id gives NotFound before any
        // ownership test.
        var organizationId = await GetUserOrganizationId();
        if (template.OrganizationId != organizationId)
        {
            return Forbid();
        }
            
        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == organizationId)
            .OrderBy(l => l.Name)
            .Select(l => new SelectListItem { Value = l.Id.ToString(), Text = l.Name })
            .ToListAsync();

        // Create the view model
        var viewModel = new InstantiateBundleViewModel
        {
            TemplateId = template.Id,
            TemplateName = template.Name,
            LocationId = null, // Will be set from the dropdown
            Items = template.Items
                .OrderBy(i => i.ParentTemplateItemId.HasValue) // Parent items (false) first, then child items (true)
                .Select(i => new BundleTemplateItemViewModel
                {
                    Id = i.Id,
                    TempId = i.Id,
                    Name = i.Name,
                    Description = i.Description,
                    Quantity = i.Quantity,
                    ParentTemplateItemId = i.ParentTemplateItemId,
                    ParentName = i.ParentTemplateItem?.Name,
                    ItemTemplateId = i.ItemTemplateId,
                    Properties = i.Properties?.Select(p => new ItemPropertyViewModel
                    {
                        Id = p.Id,
                        Name = p.PropertyName,
                        Value = p.PropertyValue,
                        PropertyName = p.PropertyName,  // Explicitly set PropertyName
                        PropertyValue = p.PropertyValue,  // Explicitly set PropertyValue
                        CalculationExpression = p.Calculations != null ? 
                            System.Linq.Enumerable.FirstOrDefault(p.Calculations)?.Expression : 
                            null
                    }).ToList() ?? new List<ItemPropertyViewModel>()
                })
                .ToList()
        };

        // Build the hierarchical location list
        var selectList = await BuildHierarchicalLocationList(organizationId);
        // The hierarchical list replaces the flat list set earlier and holds only active locations
        // that are not job sites.
        ViewBag.Locations = selectList;

        // Populate dropdown properties
        await PopulateDropdownPropertyOptions(viewModel);

        // The view receives items with root items ordered before child items, each carrying its
        // properties and the expression of its first calculation, if any.
        return View(viewModel);
    }

    // Helper method to build hierarchical location list (parents and children only)
    private async Task<List<SelectListItem>> BuildHierarchicalLocationList(int organizationId)
    {
        // Roots sort first because a null parent id counts as 0; ParentLocation is loaded so child
        // labels can name their parent.
        var allLocations = await _context.Locations
            .Include(l => l.ParentLocation)
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == organizationId 
                     && l.Status == LocationStatus.Active 
                     && (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.ParentLocationId ?? 0)
            .ThenBy(l => l.Name)
            .ToListAsync();

        var selectList = new List<SelectListItem>();
        // Records every location already placed so the second pass can add only those the tree
        // walk never reached.
        var processedIds = new HashSet<int>();

        // Add parent locations and their children hierarchically
        foreach (var parent in allLocations.Where(l => l.ParentLocationId == null))
        {
            // Each root goes in unindented, followed by all its descendants depth-first starting
            // at level 1.
            selectList.Add(new SelectListItem { Value = parent.Id.ToString(), Text = parent.Name });
            processedIds.Add(parent.Id);
            AddChildLocations(selectList, allLocations, parent.Id, 1, processedIds);
        }

        // Add any orphaned locations (locations with ParentLocationId but parent doesn't exist or isn't a root)
        foreach (var location in allLocations.Where(l => !processedIds.Contains(l.Id)))
        {
            // Locations whose parent was filtered out or is absent land here, unindented, after
            // all the trees.
            selectList.Add(new SelectListItem { Value = location.Id.ToString(), Text = location.Name });
        }

        return selectList;
    }

    /// <summary>
    /// Appends each child of the given parent and, right after it, that child's own subtree, so the
    /// list reads like an outline.
    /// </summary>
    private void AddChildLocations(List<SelectListItem> selectList, List<Location> allLocations, int parentId, int level, HashSet<int> processedIds)
    {
        var children = allLocations.Where(l => l.ParentLocationId == parentId);
        foreach (var child in children)
        {
            // Indentation grows by four non-breaking spaces per level, e.g. level 1 gives 4 and
            // level 2 gives 8, which HTML does not collapse.
            var indent = new string('\u00A0', level * 4); // Non-breaking spaces for indentation
            // If the parent was not loaded the label ends with empty parentheses.
            var parentLocationName = child.ParentLocation?.Name ?? "";
            
            selectList.Add(new SelectListItem 
            { 
                Value = child.Id.ToString(), 
                Text = $"{indent}├─ {child.Name} ({parentLocationName})" 
            });
            
            processedIds.Add(child.Id);
            AddChildLocations(selectList, allLocations, child.Id, level + 1, processedIds);
        }
    }

    /// <summary>
    /// Fills ViewBag.ParentItems with a "-- None --" entry of empty value followed by one entry per
    /// item, leaving out the item being edited.
    /// </summary>
    private void PopulateParentItemsDropdown(IEnumerable<BundleTemplateItem>? existingItems = null, int? excludeItemId = null)
    {
        var parentItems = new List<SelectListItem>
        {
            new SelectListItem { Value = "", Text = "-- None --" }
        };

        if (existingItems != null)
        {
            // A null exclude id keeps every item; otherwise the item with that id is dropped so it
            // cannot be offered as its own parent.
            var filteredItems = existingItems
                .Where(item => excludeItemId == null || item.Id != excludeItemId.Value)
                .ToList();

            foreach (var item in filteredItems)
            {
                parentItems.Add(new SelectListItem
                {
                    Value = item.Id.ToString(),
                    Text = item.Name
                });
                _logger.LogInformation("Added parent item option: {Id} - {Name}", item.Id, item.Name);
            }
        }

        ViewBag.ParentItems = parentItems;
        // The logged count includes the None entry, e.g. 3 items with one excluded gives 3
        // options.
        _logger.LogInformation("Populated parent items dropdown with {Count} options", parentItems.Count);
    }

    /// <summary>
    /// Returns true when childItemId already appears among the parents up the chain from item, e.g.
    /// for C under B under A and childItemId A, C's parent B does not match, so it moves to B,
    /// whose parent is A, and returns true.
    /// </summary>
    private bool WouldCreateCircularReference(BundleTemplateItem item, int? childItemId, HashSet<int>? visited = null)
    {
        // With no child id nothing can form a cycle.
        if (childItemId == null) return false;
        
        // Initialize visited set if it's null
        if (visited == null)
        {
            visited = new HashSet<int>();
        }
        
        // If we've already visited this item, we have a circular reference
        if (!visited.Add(item.Id))
        {
            // Meeting an id twice means the stored chain already loops, so the walk stops with
            // true instead of recursing forever.
            return true;
        }
        
        // Check if assigning this child would create a cycle
        if (item.ParentTemplateItemId == childItemId)
        {
            return true;
        }
        
        // Recursively check up the parent chain
        if (item.ParentTemplateItemId == null) return false;
        
        // Each step up the chain issues its own synchronous query for the parent.
        var parent = _context.BundleTemplateItems
            .FirstOrDefault(i => i.Id == item.ParentTemplateItemId);
            
        // A parent id that matches no row ends the chain, which counts as no cycle.
        if (parent == null) return false;
        
        return WouldCreateCircularReference(parent, childItemId, visited);
    }
}
