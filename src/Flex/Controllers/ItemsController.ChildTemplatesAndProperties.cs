/*
 * Serves the inventory screens that group item templates under parent templates, suggest and check
 * names, and edit the values of template properties. Every action first resolves the signed-in
 * user through _userManager and filters each query by that user's OrganizationId, so rows from
 * other organizations behave as if they do not exist. GET actions return JSON lists for the
 * client, and POST actions return a JSON object carrying a success flag and usually a message. The
 * property edits change the template row, propagate the new value to dependent items, and then
 * call SaveChangesAsync once. Cloning, misc/parent conversion and item-level property deletion are
 * handed to services or helpers.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Flex.Data;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        // GET /Items/GetAssignableChildBuilders?parentId=5
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetAssignableChildBuilders(int parentId)
        {
            // Without a resolved user there is no OrganizationId to scope by, so GET actions
            // answer 401, while the POST actions below return a JSON failure instead.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // A builder qualifies only if no published, non-parent template in the organization
            // uses it. A builder used only by drafts or parent templates still qualifies, but a
            // builder with one published ordinary template is excluded. Results are sorted by
            // name.
            var builders = await _context.TemplateBuilders
                .Where(b => b.OrganizationId == user.OrganizationId)
                .Where(b => !_context.ItemTemplates
                    .Any(t => t.OrganizationId == user.OrganizationId
                        && !t.IsDraft
                        && !t.IsParentTemplate
                        && t.TemplateBuilderId == b.Id))
                .OrderBy(b => b.Name)
                .ToListAsync();

            // Projects to lower-case keys id, name and unitOfIssue, which are the names the JSON
            // client reads.
            var result = builders.Select(b => new { id = b.Id, name = b.Name, unitOfIssue = b.UnitOfIssue });
            return Json(result);
        }

        /// <summary>
        /// Shared candidate filter for children: same organization, published, not a misc item, not
        /// itself a parent, not already under a parent, with no sub-unit parent sync id, and not
        /// the parent itself. It returns an IQueryable so callers can add a projection before it
        /// runs in the database.
        /// </summary>
        private IQueryable<ItemTemplate> AssignableChildTemplates(int orgId, int parentId)
        {
            return _context.ItemTemplates.Where(t =>
                t.OrganizationId == orgId
                && !t.IsDraft
                && !t.IsMiscItem
                && !t.IsParentTemplate
                && t.ParentTemplateId == null
                && t.SubUnitParentTemplateSyncId == null
                && t.Id != parentId);
        }

        // GET /Items/GetSuggestedChildren?parentId=5
        // Returns assignable child templates ranked by similarity to the parent's name.
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetSuggestedChildren(int parentId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // A missing or foreign parent yields an empty suggestions array instead of a 404, so
            // the client just shows nothing. This lookup does not check IsParentTemplate.
            var parent = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == parentId && t.OrganizationId == user.OrganizationId);
            if (parent == null)
                return Json(new { suggestions = new object[0] });

            // Only Id, Name and Description are fetched. Scoring happens in memory because it uses
            // per-word substring counts.
            var assignableTemplates = await AssignableChildTemplates(user.OrganizationId, parentId)
                .Select(t => new { t.Id, t.Name, t.Description })
                .ToListAsync();

            // Splitting on single spaces with RemoveEmptyEntries makes runs of spaces produce no
            // empty words.
            var parentWords = parent.Name.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // The score is the number of parent words longer than two characters that appear
            // anywhere in the candidate's lower-cased name. For parent "Red Cable Kit" and
            // candidate "Cable Red 10ft", "red" and "cable" match and "kit" does not, so the score
            // is 2. Zero scores are dropped and the top five are kept.
            var suggestions = assignableTemplates
                .Select(t => new
                {
                    id = t.Id,
                    name = t.Name,
                    description = t.Description ?? "",
                    score = parentWords.Count(w => t.Name.ToLower().Contains(w) && w.Length > 2)
                })
                .Where(t => t.score > 0)
                .OrderByDescending(t => t.score)
                .Take(5)
                .ToList();

            return Json(new { suggestions });
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetSimilarTemplates(string name)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // A blank query returns an empty array without touching the database.
            if (string.IsNullOrWhiteSpace(name))
                return Json(new object[0]);

            // Same filter as AssignableChildTemplates, minus the parent-id exclusion, because
            // there is no parent here.
            var existing = await _context.ItemTemplates
                .Where(t => t.OrganizationId == user.OrganizationId
                    && !t.IsDraft
                    && !t.IsMiscItem
                    && !t.IsParentTemplate
                    && t.ParentTemplateId == null
                    && t.SubUnitParentTemplateSyncId == null)
                .Select(t => new { t.Id, t.Name })
                .ToListAsync();

            var nameLower = name.ToLower();
            var words = nameLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Each query word longer than two characters found in the name adds 2, and the whole
            // query found as a substring adds 5. For "usb cable" against "USB Cable 2m": 2 words
            // give 4, plus 5 for the whole phrase, so 9. For "ab" against "Lab Kit": the word is
            // too short, but the phrase matches, so 5.
            var similar = existing
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    score = (words.Count(w => t.Name.ToLower().Contains(w) && w.Length > 2)) * 2
                        + (t.Name.ToLower().Contains(nameLower) ? 5 : 0)
                })
                .Where(t => t.score > 0)
                .OrderByDescending(t => t.score)
                .Take(5)
                .ToList();

            return Json(similar);
        }

        // POST /Items/AssignChildTemplates
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> AssignChildTemplates(int parentId, [FromForm] List<int> childIds)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // The target must be a template flagged IsParentTemplate in the user's organization.
            // An ordinary template id is treated as not found.
            var parent = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == parentId && t.OrganizationId == user.OrganizationId && t.IsParentTemplate);
            if (parent == null)
                return Json(new { success = false, message = "Parent item not found" });

            // Ids that don't exist or belong to another organization are silently dropped and are
            // not reported as skipped. An empty childIds list saves nothing and reports "0 item(s)
            // added."
            var children = await _context.ItemTemplates
                .Where(t => childIds.Contains(t.Id) && t.OrganizationId == user.OrganizationId)
                .ToListAsync();

            int assigned = 0;
            var skipped = new List<string>();
            foreach (var child in children)
            {
                // Parents, misc items, drafts and templates already under a different parent are
                // reported by name and left untouched, so an existing child is never moved to a
                // new parent here.
                if (child.IsParentTemplate || child.IsMiscItem || child.IsDraft || (child.ParentTemplateId != null && child.ParentTemplateId != parent.Id))
                {
                    skipped.Add(child.Name);
                    continue;
                }
                // A child already under this parent is neither counted nor skipped, so
                // resubmitting the same ids reports 0 added.
                if (child.ParentTemplateId != parent.Id)
                {
                    child.ParentTemplateId = parent.Id;
                    // Both the numeric key and the parent's SyncId are set, so the two references
                    // stay consistent.
                    child.ParentTemplateSyncId = parent.SyncId;
                    assigned++;
                }
            }
            // One save after the loop commits all assignments together.
            await _context.SaveChangesAsync();
            _logger.LogInformation("User {UserId} assigned {Count} child template(s) to parent {ParentId}", user.Id, assigned, parentId);
            var message = skipped.Any()
                ? $"{assigned} item(s) added. Skipped (not assignable): {string.Join(", ", skipped)}"
                : $"{assigned} item(s) added.";
            return Json(new { success = true, assigned, message });
        }

        // POST /Items/RemoveChildTemplate
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> RemoveChildTemplate(int childId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // An unknown id and an unassigned child both get the same "not assigned" reply.
            var child = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == childId && t.OrganizationId == user.OrganizationId);
            if (child == null || child.ParentTemplateId == null)
                return Json(new { success = false, message = "Item is not assigned to a parent" });

            // Both parent references are cleared together, mirroring how AssignChildTemplates sets
            // them.
            child.ParentTemplateId = null;
            child.ParentTemplateSyncId = null;
            await _context.SaveChangesAsync();
            return Json(new { success = true });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> ConvertToMiscItem(int id)
        {
            // Both conversions share ConvertTemplateAsync, and the toMisc flag selects the target
            // kind.
            return await ConvertTemplateAsync(id, toMisc: true);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> ConvertToParentTemplate(int id)
        {
            return await ConvertTemplateAsync(id, toMisc: false);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> CloneTemplate(int id, string? newName)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // HttpContext.RequestAborted is passed to the service so that a client disconnect can
            // cancel the clone.
            var result = await _itemTemplateService.CloneAsync(id, newName, user, HttpContext.RequestAborted);

            if (!result.Success)
                return Json(new { success = false, message = result.Message });

            return Json(new { success = true, newTemplateId = result.NewTemplateId, name = result.Name, message = result.Message });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SetTemplateProperty(int propertyId, string value)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // ItemTemplate is loaded for the organization check, and Calculations is loaded so
            // calculation-driven properties can be refused.
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Include(p => p.Calculations) // If calc-driven, block in-place editing explicitly
                .FirstOrDefaultAsync(p => p.Id == propertyId && p.ItemTemplate.OrganizationId == user.OrganizationId);

            if (property == null)
                return Json(new { success = false, message = "Property not found" });

            // A property with any calculation attached cannot be edited by hand, even when the
            // value would be unchanged.
            if (property.Calculations != null && property.Calculations.Any())
                return Json(new { success = false, message = "This property's value comes from a calculation and can't be set directly." });

            // Enforce number-type usage on manual edit too, not just CSV import.
            if (property.DataType == PropertyDataType.Number && !string.IsNullOrWhiteSpace(value)
                && !decimal.TryParse(value, out _))
                return Json(new { success = false, message = $"\"{property.PropertyName}\" is a number property — enter a numeric value." });

            // Set value then determine IsOverwritten state
            property.PropertyValue = value ?? "";

            // A builder-derived property that was still inheriting becomes overwritten on its
            // first manual edit. Local properties never get the flag, and an already-overwritten
            // one stays as is, with becameOverwritten reporting only the transition.
            var becameOverwritten = false;
            if (!property.IsLocalProperty && !property.IsOverwritten)
            {
                property.IsOverwritten = true;
                becameOverwritten = true;
            }

            // PROPAGATE: Update child items that aren't overwritten
            int propagated = await PropagateTemplatePropertyValueAsync(property.ItemTemplateId, property.PropertyName, property.PropertyValue);

            // Saving after propagation commits the template value together with the changes made
            // while propagating.
            await _context.SaveChangesAsync();

            // The client uses isOverwritten and becameOverwritten to update the property's badge,
            // and propagated to report how many children changed.
            return Json(new
            {
                success = true,
                isOverwritten = property.IsOverwritten,
                becameOverwritten = becameOverwritten,
                propagated
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> RevertTemplateProperty(int propertyId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == propertyId && p.ItemTemplate.OrganizationId == user.OrganizationId);

            if (property == null)
                return Json(new { success = false, message = "Property not found" });

            // Local properties were never supplied by a builder, so they have no default to return
            // to.
            if (property.IsLocalProperty)
                return Json(new { success = false, message = "Item-level properties have no builder default to revert to." });

            // Without a TemplateBuilderId there is no builder to read a default from.
            if (!property.ItemTemplate.TemplateBuilderId.HasValue)
                return Json(new { success = false, message = "This item is not assigned to an Item Template." });

            // The builder property is matched by name ignoring case, and Options are included for
            // the fallback default.
            var builderProp = await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .FirstOrDefaultAsync(p => p.TemplateBuilderId == property.ItemTemplate.TemplateBuilderId.Value && p.PropertyName.ToLower() == property.PropertyName.ToLower());

            if (builderProp == null)
                return Json(new { success = false, message = "The Item Template no longer has this property." });

            // Revert to the builder's default value, or else its first visible option.
            var defaultValue = builderProp.DefaultValue
                ?? builderProp.Options.Where(o => !o.IsHidden).OrderBy(o => o.DisplayOrder).Select(o => o.Value).FirstOrDefault()
                ?? "";

            // Clearing IsOverwritten marks the property as inheriting again. If DefaultValue is
            // null and the options are hidden "A" (order 1), "B" (order 2) and "C" (order 3), the
            // value becomes "B". With no visible options it becomes "".
            property.PropertyValue = defaultValue;
            property.IsOverwritten = false;

            // PROPAGATE: Update child items to the reverted value
            int propagated = await PropagateTemplatePropertyValueAsync(property.ItemTemplateId, property.PropertyName, defaultValue);

            // The reverted value and the propagated child values are saved in one call.
            await _context.SaveChangesAsync();

            return Json(new { success = true, newValue = defaultValue, propagated });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> AddItemLevelProperty(int itemTemplateId, string name, string value, PropertyDataType dataType = PropertyDataType.Text)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // A null name becomes empty and surrounding spaces are trimmed, so "  Color " is
            // stored as "Color".
            name = (name ?? "").Trim();
            if (string.IsNullOrEmpty(name))
                return Json(new { success = false, message = "Property name is required" });
            // The reserved pricing names are rejected in any casing.
            if (name.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                return Json(new { success = false, message = "Cost and Unit Price are managed in the Pricing section" });

            // The numeric check applies only to non-blank values, so a Number property may start
            // empty. decimal.TryParse uses the current culture.
            if (dataType == PropertyDataType.Number && !string.IsNullOrWhiteSpace(value)
                && !decimal.TryParse(value, out _))
                return Json(new { success = false, message = $"\"{name}\" is a number property — enter a numeric value." });

            // Properties are loaded so the duplicate-name check below can compare names in memory,
            // ignoring case.
            var itemTemplate = await _context.ItemTemplates.Include(it => it.Properties)
                .FirstOrDefaultAsync(it => it.Id == itemTemplateId && it.OrganizationId == user.OrganizationId);
            if (itemTemplate == null)
                return Json(new { success = false, message = "Item not found" });

            if (itemTemplate.Properties.Any(p => p.PropertyName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return Json(new { success = false, message = $"This item already has a \"{name}\" property" });

            // Local (item-level) property on the template
            var property = new ItemTemplateProperty
            {
                ItemTemplateId = itemTemplate.Id,
                ItemTemplateSyncId = itemTemplate.SyncId,
                PropertyName = name,
                PropertyValue = value ?? "",
                DataType = dataType,
                IsLocalProperty = true,
                IsOverwritten = false,
                SyncId = Guid.NewGuid()
            };
            // The new row's Id is generated on save, which is why the response reads property.Id
            // only after SaveChangesAsync.
            _context.ItemTemplateProperties.Add(property);

            // PROPAGATE: Add physical ItemProperty rows to all existing active Items using this template
            var itemsMissingProp = await _context.Items
                .Where(i => i.TemplateId == itemTemplate.Id && !i.IsDeleted && !i.Properties.Any(p => p.PropertyName.ToLower() == name.ToLower()))
                .ToListAsync();

            // Each item gets its own copy of the value. These rows are marked neither local nor
            // overwritten because the value comes from the template.
            foreach (var item in itemsMissingProp)
            {
                _context.ItemProperties.Add(new ItemProperty
                {
                    ItemId = item.Id,
                    ItemSyncId = item.SyncId,
                    PropertyName = name,
                    PropertyValue = value ?? "",
                    DataType = dataType,
                    IsLocalProperty = false,
                    IsOverwritten = false,
                    SyncId = Guid.NewGuid()
                });
            }

            // The template property and every new item row are committed together.
            await _context.SaveChangesAsync();

            // propagated is the number of items that received a new row. Items that already had a
            // property with that name are not counted.
            return Json(new { success = true, propertyId = property.Id, propagated = itemsMissingProp.Count });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DeleteItemLevelProperty(int propertyId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Unauthorized" });

            // Deletion, including any propagation to items, is done by _itemEditService, and the
            // action only maps its result to JSON.
            var result = await _itemEditService.DeleteItemLevelPropertyAsync(propertyId, user, HttpContext.RequestAborted);
            return result.Success ? Json(new { success = true, propagated = result.Propagated }) : Json(new { success = false, message = result.Message });
        }

        // ===================== PROPERTY VALUES =====================

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetBuilderPropertiesForCreate(int templateBuilderId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // A builder from another organization returns 404, the same as a nonexistent one.
            var builder = await _context.TemplateBuilders.FirstOrDefaultAsync(tb => tb.Id == templateBuilderId && tb.OrganizationId == user.OrganizationId);
            if (builder == null)
                return NotFound();

            // Builder properties are returned in their configured DisplayOrder.
            var builderProperties = await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .Where(p => p.TemplateBuilderId == templateBuilderId)
                .OrderBy(p => p.DisplayOrder)
                .ToListAsync();

            // Cost and Unit Price are removed by exact, case-sensitive name. dataType is sent as
            // its integer value, and normalizedOptions lists only visible options in display
            // order.
            return Json(new
            {
                success = true,
                builderName = builder.Name,
                properties = builderProperties
                    .Where(p => p.PropertyName != "Cost" && p.PropertyName != "Unit Price")
                    .Select(p => new
                    {
                        propertyName = p.PropertyName,
                        dataType = (int)p.DataType,
                        defaultValue = p.DefaultValue,
                        normalizedOptions = p.Options
                            .Where(o => !o.IsHidden)
                            .OrderBy(o => o.DisplayOrder)
                            .Select(o => o.Value)
                            .ToList()
                    })
            });
        }
    }
}
