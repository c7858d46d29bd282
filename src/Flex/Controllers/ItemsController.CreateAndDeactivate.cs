/*
 * Serves the inventory item screens. It lists categories, locations and template builders for the
 * create and bulk-create dialogs, creates templates, deactivates them and restores them, and
 * permanently deletes templates that are already deactivated. Each public action first resolves
 * the signed-in user and returns Unauthorized or a JSON failure if there is none. Each query is
 * scoped to that user's OrganizationId. Creation, conversion, bulk deactivation, restore and bulk
 * inventory creation are handed to injected services, along with the request-abort token.
 * Deactivate and permanent delete change the EF context directly and persist with one
 * SaveChangesAsync call.
 */
using System.Security.Claims;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Returns a flat, depth-annotated category list for the create dialog. Categories already
        /// used as direct categories by the given template builder's templates are flagged as
        /// selected.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetCreateItemCategories(int? templateBuilderId = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // Only the organization's own categories that belong to no template builder and are
            // not system categories are loaded. They are sorted by name before being handed to the
            // tree builder.
            var all = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.TemplateBuilderId.HasValue && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // The tree builder supplies the Level, AncestorIds, DescendantIds and
            // IsTemplateBuilderCategory values that the JSON response below reads.
            var tree = BuildHierarchicalCategoryListForItems(all, new HashSet<int>());
            // Pre-select category IDs already linked as direct categories in this template
            var suggestedIds = new HashSet<int>();
            if (templateBuilderId.HasValue)
            {
                // DirectCategoryIds is stored as JSON text. Only non-deleted templates of this
                // builder in the user's organization that have a value are read.
                var linkedRaw = await _context.ItemTemplates
                    .Where(t => t.TemplateBuilderId == templateBuilderId.Value && !t.IsDeleted && t.OrganizationId == user.OrganizationId && t.DirectCategoryIds != null)
                    .Select(t => t.DirectCategoryIds!)
                    .ToListAsync();
                foreach (var raw in linkedRaw)
                {
                    try
                    {
                        // Lists from all templates are merged. For example, "[3,7]" and "[7,9]"
                        // give {3,7,9}. Text that fails to parse is skipped by the empty catch, so
                        // one bad row does not fail the request.
                        var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(raw);
                        if (ids != null)
                            suggestedIds.UnionWith(ids);
                    }
                    catch { }
                }
            }

            // Template-builder categories are filtered out again here. A category is marked
            // selected when its id appears in the merged set.
            return Json(new { success = true, categories = tree.Where(c => !c.IsTemplateBuilderCategory).Select(c => new { id = c.Id, name = c.Name, level = c.Level, ancestorIds = c.AncestorIds, descendantIds = c.DescendantIds, selected = suggestedIds.Contains(c.Id) }) });
        }

        /// <summary>
        /// Creation is done entirely by the template service. On success the response carries the
        /// new template id and the number of options added.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> CreateItem([FromBody] CreateItemRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            var result = await _itemTemplateService.CreateAsync(request, user, HttpContext.RequestAborted);

            return result.Success
                ? Json(new { success = true, newTemplateId = result.NewTemplateId, optionsAdded = result.OptionsAdded, message = result.Message })
                : Json(new { success = false, message = result.Message });
        }

        /// <summary>
        /// Propagates a template property value to all non-deleted inventory items of the template
        /// whose matching property is not overwritten.
        /// </summary>
        private async Task<int> PropagateTemplatePropertyValueAsync(int itemTemplateId, string propertyName, string value)
        {
            // Selects ItemProperty rows, not items. The name match is case-insensitive because
            // both sides are lowercased, and rows marked IsOverwritten keep their own value.
            // Values are only changed on tracked entities; the caller must call SaveChangesAsync
            // to persist them. The return value is the number of rows changed, for example 3
            // matching rows returns 3.
            var items = await _context.ItemProperties
                .Where(p =>
                    p.Item.TemplateId == itemTemplateId &&
                    !p.Item.IsDeleted &&
                    p.PropertyName.ToLower() == propertyName.ToLower() &&
                    !p.IsOverwritten)
                .ToListAsync();

            foreach (var item in items)
            {
                item.PropertyValue = value;
            }

            return items.Count;
        }

        private async Task<IActionResult> ConvertTemplateAsync(int id, bool toMisc)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // The toMisc flag passes straight to the service. Only success and message are
            // returned to the client.
            var result = await _itemTemplateService.ConvertAsync(id, toMisc, user, HttpContext.RequestAborted);
            return Json(new { success = result.Success, message = result.Message });
        }

        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Deactivated()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Load the deactivated items with what the page shows of them
            var items = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(it => it.OrganizationId == user.OrganizationId && it.IsDeleted)
                .Include(it => it.Category)
                .Include(it => it.Barcodes)
                .Include(it => it.Properties)
                .ToListAsync();

            // Build category tree for hierarchical grid rendering
            var allCategories = await _context.ItemCategories
                .IgnoreQueryFilters()
                .Where(c => c.OrganizationId == user.OrganizationId && !c.TemplateBuilderId.HasValue)
                .OrderBy(c => c.Name)
                .ToListAsync();

            var categoryTree = BuildHierarchicalCategoryListForItems(allCategories, new HashSet<int>());

            var viewModel = new DeactivatedItemsGridViewModel
            {
                Items          = items,
                CategoryTree   = categoryTree
            };

            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Deactivate(int id, bool cascadeChildren = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // The organization filter means an id from another organization returns "Item not
            // found".
            var item = await _context.ItemTemplates
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

            if (item == null)
                return Json(new { success = false, message = "Item not found" });

            int cascadedCount = 0;
            // Collects the ids of every template being deactivated (the target plus any cascaded
            // children) so their modifier groups can be found in one query.
            var deactivatedIds = new List<int> { id };

            if (item.IsParentTemplate)
            {
                // Query ALL children (not yet deleted) regardless of isActive
                var children = await _context.ItemTemplates
                    .Where(t => t.ParentTemplateId == id && !t.IsDeleted)
                    .ToListAsync();

                // This is a two-step protocol, and nothing is changed on the first call. For
                // example, a group with 4 live children first returns childCount 4. When the
                // client repeats the call with cascadeChildren true, 5 templates are marked
                // deleted.
                if (children.Count > 0 && !cascadeChildren)
                {
                    // Return count so the UI can prompt the user
                    return Json(new
                    {
                        success = false,
                        requiresChildConfirmation = true,
                        childCount = children.Count,
                        message = $"This group contains {children.Count} item(s)."
                    });
                }

                foreach (var child in children)
                {
                    child.IsDeleted = true;
                    child.UpdatedAt = DateTime.UtcNow;
                    deactivatedIds.Add(child.Id);
                }
                cascadedCount = children.Count;
            }

            // The parent and children get the same soft-delete flag and timestamp. Their rows stay
            // in the database so Restore can bring them back.
            item.IsDeleted = true;
            item.UpdatedAt = DateTime.UtcNow;

            // Cascade soft-delete to all modifier groups of the deactivated templates
            var groups = await _context.ItemTemplateModifierGroups
                .Where(g => deactivatedIds.Contains(g.ItemTemplateId))
                .ToListAsync();

            foreach (var group in groups)
                group.IsDeleted = true;

            // Children, the parent and the modifier groups are all written by this single save.
            await _context.SaveChangesAsync();

            _logger.LogInformation("User {UserId} deactivated item template {ItemTemplateId} ({ItemName}), cascaded to {ChildCount} children",
                user.Id, id, item.Name, cascadedCount);

            return Json(new { success = true, message = cascadedCount > 0 ? $"Group and its {cascadedCount} item(s) deactivated successfully" : "Item deactivated successfully" });
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkDeactivate([FromBody] BulkDeactivateRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // Validation, per-item rules and persistence are all handled by the bulk action
            // service. Its result is reduced to success and message.
            var result = await _itemBulkActionService.BulkDeactivateAsync(request, user, HttpContext.RequestAborted);
            return Json(new { success = result.Success, message = result.Message });
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetBulkCreateInventoryLocations()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // Keeps active, non-system locations whose type is not a job site. A location with no
            // type is still included.
            var locations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId
                    && l.Status == LocationStatus.Active
                    && !l.IsSystemLocation
                    && (l.LocationType == null || !l.LocationType.IsJobSite))
                .OrderBy(l => l.Name)
                .ToListAsync();

            var items = new List<LocationSelectItem>();
            foreach (var loc in locations)
            {
                // The full path is fetched with one awaited call per location, one after another.
                // IsSystem is always false here because of the filter above.
                var fullPath = await _locationPathHelper.GetFullPathAsync(loc.Id);
                items.Add(new LocationSelectItem { Id = loc.Id, Name = loc.Name, FullPath = fullPath, IsSystem = loc.IsSystemLocation });
            }

            return Json(items);
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkCreateInventory([FromBody] BulkCreateInventoryRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            var result = await _itemMaterializationService.BulkCreateInventoryAsync(request, user, HttpContext.RequestAborted);
            // Only the BadRequest status maps to 400. Every other status returns the service's
            // response with 200.
            return result.Status == MaterializationResultStatus.BadRequest ? BadRequest(result.Response) : Ok(result.Response);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Restore(int id, bool cascadeChildren = false, bool restoreParent = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            var result = await _itemBulkActionService.RestoreTemplateAsync(id, cascadeChildren, restoreParent, user, HttpContext.RequestAborted);

            // Mirrors the Deactivate confirmation protocol. RequiresCascade returns childCount and
            // RequiresParentRestore returns parentName, so the client can ask the user and retry
            // with cascadeChildren or restoreParent set. Any other outcome is reported as success.
            return result.Outcome switch
            {
                RestoreTemplateOutcome.NotFound => Json(new { success = false, message = result.Message }),
                RestoreTemplateOutcome.RequiresCascade => Json(new { success = false, requiresChildConfirmation = true, childCount = result.ChildCount, message = result.Message }),
                RestoreTemplateOutcome.RequiresParentRestore => Json(new { success = false, requiresParentConfirmation = true, parentName = result.ParentName, message = result.Message }),
                _ => Json(new { success = true, message = result.Message, cascaded = result.Cascaded })
            };
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> PermanentDelete(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // Only a template that is already deactivated can be deleted permanently.
            // IgnoreQueryFilters is required to load the soft-deleted row along with its
            // properties and barcodes.
            var itemTemplate = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(it => it.Properties)
                .Include(it => it.Barcodes)
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId && it.IsDeleted);

            if (itemTemplate == null)
                return Json(new { success = false, message = "Deactivated item not found" });

            // Soft-deleted inventory items are counted too, through IgnoreQueryFilters. Any item
            // still referencing the template blocks the hard delete.
            var inventoryItemCount = await _context.Items
                .IgnoreQueryFilters()
                .CountAsync(i => i.TemplateId == id && i.OrganizationId == user.OrganizationId);

            if (inventoryItemCount > 0)
            {
                return Json(new
                {
                    success = false,
                    message = $"Cannot permanently delete: {inventoryItemCount} inventory item(s) are still associated with this item. Delete or reassign them first."
                });
            }

            // Properties and barcodes are removed explicitly. They are deleted in the same save as
            // the template row.
            if (itemTemplate.Properties?.Any() == true)
                _context.ItemTemplateProperties.RemoveRange(itemTemplate.Properties);

            if (itemTemplate.Barcodes?.Any() == true)
                _context.ItemTemplateBarcodes.RemoveRange(itemTemplate.Barcodes);

            _context.ItemTemplates.Remove(itemTemplate);

            await _context.SaveChangesAsync();

            // Logged at warning level because, unlike deactivation, this deletion cannot be undone
            // through Restore.
            _logger.LogWarning("User {UserId} permanently deleted item template {ItemTemplateId} ({ItemName})",
                user.Id, id, itemTemplate.Name);

            return Json(new { success = true, message = "Item permanently deleted" });
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetActiveTemplateBuilders(string? categoryIds = null, string? locationIds = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // A blank parameter becomes null, which is passed to the service as the filter value.
            // A parameter with no numeric entries becomes an empty list instead.
            var catIds = !string.IsNullOrWhiteSpace(categoryIds) ? ParseIntList(categoryIds) : null;
            var locIds = !string.IsNullOrWhiteSpace(locationIds) ? ParseIntList(locationIds) : null;

            // Expand location IDs to include all descendant locations
            if (locIds != null && locIds.Count > 0)
            {
                // Selecting a parent location also matches templates at any active location
                // beneath it.
                locIds = await ExpandLocationIdsWithDescendants(user.OrganizationId, locIds);
            }

            var itemTemplateData = await _itemTemplateService.GetTemplateBuilderOptionsAsync(user.OrganizationId, catIds, locIds);
            var templates = itemTemplateData.Select(t => new
            {
                id       = t.Id,
                name     = t.Name,
                context  = t.TemplateContext,
                category = t.CategoryName,
                subCategory = t.SubCategoryName,
                location = t.LocationName
            }).ToList();

            return Json(templates);
        }

        /// <summary>
        /// Tokens that are not integers are dropped silently and duplicates are kept. For example,
        /// "3, x,7,,9,3" gives [3,7,9,3].
        /// </summary>
        private static List<int> ParseIntList(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return new List<int>();
            return csv.Split(',')
                .Select(s => int.TryParse(s.Trim(), out int id) ? (int?)id : null)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .ToList();
        }

        /// <summary>
        /// Expands a list of location IDs to include all descendant locations (children, grandchildren, etc.).
        /// Uses BFS to recursively find all child locations via ParentLocationId.
        /// </summary>
        private async Task<List<int>> ExpandLocationIdsWithDescendants(int orgId, List<int> locationIds)
        {
            // Walks the location tree breadth-first with one database query per dequeued id. The
            // starting ids are always kept, even if inactive, but only active children are
            // followed. An inactive child therefore cuts off everything below it.
            if (locationIds.Count == 0) return locationIds;

            var result = new HashSet<int>(locationIds);
            var queue = new Queue<int>(locationIds);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();

                var childLocations = await _context.Locations
                    .IgnoreQueryFilters()
                    .Where(l => l.OrganizationId == orgId && l.ParentLocationId == currentId && l.Status == LocationStatus.Active)
                    .Select(l => l.Id)
                    .ToListAsync();

                foreach (var childId in childLocations)
                {
                    // Add returns false for an id already seen, so each location is queued at most
                    // once and a cycle in ParentLocationId cannot loop forever. For example, [1]
                    // where 1 has children 2 and 3, and 2 has child 4, yields {1,2,3,4}.
                    if (result.Add(childId))
                    {
                        queue.Enqueue(childId);
                    }
                }
            }

            // The list comes from a HashSet, so callers should not rely on its order.
            return result.ToList();
        }
    }
}
