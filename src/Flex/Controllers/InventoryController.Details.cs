/*
 * Loads one item that is not soft-deleted, together with its related records, and returns NotFound
 * or Forbid before doing anything else. It then fills in derived data on the loaded entities. Each
 * property with calculations gets its value from the calculation with the lowest Priority. The
 * component tree is walked breadth-first to collect every descendant and cache its property
 * display text. Location names are replaced with full paths. The ten newest change logs are turned
 * into view entries. Items of templates linked by similarity are grouped for display. The view
 * gets ItemHistoryViewModel plus the ViewBag keys AllDescendants, SimilarItems and ReturnUrl.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        [RateLimit(5, 60)]
        public async Task<IActionResult> Details(int id, string? returnUrl = null)
        {
            // The IsDeleted filter is part of the lookup itself, so a soft-deleted id gets the
            // same NotFound as an id that does not exist.
            var item = await _context.Items
                .Include(i => i.Properties!)
                .ThenInclude(p => p.Calculations)
                .Include(i => i.Location)
                .Include(i => i.ParentItem)
                .Include(i => i.Components)
                .ThenInclude(c => c.Properties)
                .Include(i => i.Template)
                .Include(i => i.Bundle)
                .Include(i => i.SourcePurchaseOrder)
                .Include(i => i.SourceShipment)
                .Include(i => i.Barcodes)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted);

            if (item == null)
                return NotFound();

            var currentUser = await _userManager.GetUserAsync(User);
            // A missing user is always forbidden; otherwise the item's OrganizationId must match
            // the user's, unless the user is in the SystemAdmin role.
            if (currentUser == null || (item.OrganizationId != currentUser.OrganizationId &&
                !User.IsInRole("SystemAdmin")))
            {
                return Forbid();
            }

            // Include honours global query filters, so a filtered-out template comes back null
            // even though TemplateId is set; the reload bypasses filters but still requires the
            // item's own organization.
            if (item.TemplateId != null && item.Template == null)
            {
                item.Template = await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(t => t.Id == item.TemplateId.Value && t.OrganizationId == item.OrganizationId);
            }

            if (item.Properties != null)
            {
                foreach (var property in item.Properties)
                {
                    if (property.Calculations?.Any() == true)
                    {
                        try
                        {
                            // Get the first calculation by priority (Calculations is an ICollection in the DB layer)
                            var firstCalc = property.Calculations.OrderBy(c => c.Priority).First();
                            var calculatedValue = await _calculationService.EvaluateCalculationAsync(
                                firstCalc);
                            // The stored PropertyValue is overwritten with the result's text; if
                            // evaluation throws, the catch below logs it and the old value stays.
                            property.PropertyValue = calculatedValue.ToString();
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "Error calculating property value for item {ItemId}, property {PropertyId}",
                                item.Id, property.Id);
                        }
                    }
                }
            }

            // Direct components are added first, so the list holds children as well as deeper
            // descendants.
            var allDescendants = new List<Item>();
            if (item.Components != null)
            {
                allDescendants.AddRange(item.Components);
                // Breadth-first walk seeded with the component ids, querying one tree level per
                // id. For example, A has component B and B has child C: the list starts as [B],
                // dequeuing B loads [C], and dequeuing C loads nothing, ending with [B, C].
                var queue = new Queue<int>(item.Components.Select(c => c.Id));
                var visited = new HashSet<int>();
                while (queue.Count > 0)
                {
                    var currentItemId = queue.Dequeue();
                    // Each id's children are queried at most once, so parent links that form a
                    // loop cannot keep the walk running forever.
                    if (visited.Contains(currentItemId)) continue;
                    visited.Add(currentItemId);
                    // Descendants below the first level carry only Properties and Location, not
                    // the deeper includes used for the root item.
                    var children = await _context.Items
                        .Where(i => i.ParentItemId == currentItemId && !i.IsDeleted)
                        .Include(i => i.Properties)
                        .Include(i => i.Location)
                        .ToListAsync();
                    if (children.Any())
                    {
                        allDescendants.AddRange(children);
                        foreach (var child in children)
                            queue.Enqueue(child.Id);
                    }
                }
            }
            ViewBag.AllDescendants = allDescendants;

            if (item.Components != null)
            {
                foreach (var component in item.Components)
                {
                    component.PropertyDisplayCache = await component.GetPropertiesDisplay(_calculationService);
                }
            }
            // Every collected descendant, direct components included, gets its display cache built
            // through the calculation service.
            foreach (var desc in allDescendants)
            {
                desc.PropertyDisplayCache = await desc.GetPropertiesDisplay(_calculationService);
            }

            // Get change logs
            var changeLogs = await _context.ItemChangeLogs
                .Where(c => c.ItemId == id)
                .OrderByDescending(c => c.ChangedAt)
                .Take(10)
                .Include(c => c.User)
                .ToListAsync();

            // The loaded Location's Name is replaced by the helper's full path, so the view shows
            // the path where it reads Name.
            if (item.Location != null)
            {
                item.Location.Name = await _locationPathHelper.GetFullPathAsync(item.Location);
            }

            if (item.Components != null)
            {
                foreach (var comp in item.Components)
                {
                    if (comp.Location != null)
                    {
                        comp.Location.Name = await _locationPathHelper.GetFullPathAsync(comp.Location);
                    }
                }
            }

            // Prepare change log entries
            var changes = new List<ChangeLogEntryViewModel>();
            // Each log entry can cost up to four extra queries: two location lookups and two
            // parent-name lookups.
            foreach (var c in changeLogs)
            {
                Location? oldLoc = null;
                Location? newLoc = null;

                if (c.OldLocationId.HasValue)
                {
                    // A location id that no longer matches a row leaves oldLoc null, and the entry
                    // then shows no location name.
                    oldLoc = await _context.Locations
                        .FirstOrDefaultAsync(l => l.Id == c.OldLocationId.Value);
                }

                if (c.NewLocationId.HasValue)
                {
                    newLoc = await _context.Locations
                        .FirstOrDefaultAsync(l => l.Id == c.NewLocationId.Value);
                }

                var changeEntry = new ChangeLogEntryViewModel
                {
                    Id = c.Id,
                    ChangeType = c.ChangeType,
                    ChangedAt = c.ChangedAt,
                    UserName = c.User?.UserName ?? "Unknown",
                    OldValues = c.OldValues,
                    NewValues = c.NewValues,
                    OldLocationName = oldLoc != null ? await _locationPathHelper.GetFullPathAsync(oldLoc) : null,
                    NewLocationName = newLoc != null ? await _locationPathHelper.GetFullPathAsync(newLoc) : null,
                    OldParentName = c.OldParentId.HasValue ?
                        _context.Items.FirstOrDefault(i => i.Id == c.OldParentId.Value)?.Name : null,
                    NewParentName = c.NewParentId.HasValue ?
                        _context.Items.FirstOrDefault(i => i.Id == c.NewParentId.Value)?.Name : null
                };

                changes.Add(changeEntry);
            }

            var viewModel = new ItemHistoryViewModel
            {
                Item = item,
                Changes = changes
            };

            // Get similar items for this item's template
            if (item.TemplateId.HasValue)
            {
                try
                {
                    // Relationships are keyed by the item's template; each one names another
                    // template whose items are listed as similar.
                    var similarityRelationships = await _similarItemService.GetSimilarityRelationshipsAsync(item.TemplateId.Value);

                    // Prepare similar items data for the view
                    var similarItems = new List<object>();

                    foreach (var similarity in similarityRelationships)
                    {
                        // Get actual items of the similar template in this organization
                        var actualSimilarItems = await _context.Items
                            .Include(i => i.Location)
                            .Where(i => i.TemplateId == similarity.SimilarItemTemplateId && 
                                       !i.IsDeleted && 
                                       i.OrganizationId == item.OrganizationId)
                            .Select(i => new
                            {
                                ItemId = i.Id,
                                ItemName = i.Name,
                                LocationId = i.LocationId,
                                LocationName = i.Location != null ? i.Location.Name : "No Location",
                                TemplateName = similarity.SimilarItemTemplate != null ? similarity.SimilarItemTemplate.Name : string.Empty,
                                similarity.SimilarityType,
                                similarity.Notes
                            })
                            .ToListAsync();

                        // A related template with no matching items is left out, so the view never
                        // gets empty groups.
                        if (actualSimilarItems.Any())
                        {
                            similarItems.Add(new
                            {
                                TemplateId = similarity.SimilarItemTemplateId,
                                TemplateName = similarity.SimilarItemTemplate?.Name ?? "Unknown",
                                SimilarityType = similarity.SimilarityType,
                                Notes = similarity.Notes,
                                Items = actualSimilarItems
                            });
                        }
                    }

                    ViewBag.SimilarItems = similarItems;
                }
                catch (Exception ex)
                {
                    // Any failure while gathering similar items is logged, and the view gets an
                    // empty list instead of an error page.
                    _logger.LogError(ex, "Error retrieving similar items for item {ItemId}", item.Id);
                    ViewBag.SimilarItems = new List<object>();
                }
            }
            else
            {
                // Setting an empty list here means the view always finds a list in SimilarItems.
                ViewBag.SimilarItems = new List<object>();
            }

            // returnUrl is handed to the view as given.
            ViewBag.ReturnUrl = returnUrl;
            return View(viewModel);
        }
    }
}
