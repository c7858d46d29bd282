/*
 * Resolves a property name to a property id for a calculation on an item, limited to the signed-in
 * user's organization. A dotted name is first passed to ParseQualifiedPropertyPathAsync. If the
 * name has no dot, or that call returns null, the search looks at the item itself, then walks up
 * its ancestors, then searches all its descendants breadth-first. The first match is returned as
 * JSON with a direction saying where it was found; a miss or an exception returns success false.
 */
using Flex.Models;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class CalculationsController : Controller
{
    /// <summary>
    /// Every query below filters on the user's OrganizationId, so items and properties of other
    /// organizations are never matched.
    /// </summary>
    public async Task<IActionResult> FindPropertyByName(FindPropertyByNameRequest request)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "User not authenticated" });
            
            // A null from the path parser falls through, so a dotted name can still match a plain
            // property whose stored name contains a dot.
            if (request.PropertyName.Contains('.'))
            {
                var parsedResult = await ParseQualifiedPropertyPathAsync(request.ItemId, request.PropertyName, request.CalculationId);
                if (parsedResult is not null) return parsedResult;
            }

            var localProperty = await _context.ItemProperties
                .Include(p => p.Item)
                .FirstOrDefaultAsync(p => p.Item.Id == request.ItemId && 
                                        p.PropertyName == request.PropertyName &&
                                        p.Item.OrganizationId == user.OrganizationId);
            if (localProperty != null)
                return Json(new { success = true, result = new { propertyId = localProperty.Id, direction = PropertyReferenceDirection.Self, alias = string.Empty } });

            var item = await _context.Items
                .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == user.OrganizationId);
            // parentItem starts as the item itself and is replaced by each ancestor in turn. If
            // the item is not found, the loop never runs and the descendant search is skipped.
            Models.Item? parentItem = item;

            // If not found on current item, check parent items
            while (parentItem?.ParentItemId != null)
            {
                parentItem = await _context.Items
                    .FirstOrDefaultAsync(i => i.Id == parentItem.ParentItemId &&
                                            i.OrganizationId == user.OrganizationId);
                // An ancestor that is missing or belongs to another organization ends the upward
                // walk.
                if (parentItem == null)
                    break;

                var property = await _context.ItemProperties
                    .Include(p => p.Item)
                    .FirstOrDefaultAsync(p => p.Item.Id == parentItem.Id &&
                                            p.PropertyName == request.PropertyName &&
                                            p.Item.OrganizationId == user.OrganizationId);

                if (property != null)
                    return Json(new { success = true, result = new { propertyId = property.Id, direction = PropertyReferenceDirection.Parent } });
            }

            // If not found in parent items, check child items (recursively through all descendants)
            if (item != null)
            {
                // Breadth-first search through all child items
                var itemsToCheck = new Queue<Models.Item>();
                // Children are checked level by level, so a match on a child beats one on a
                // grandchild. This takes one query per item and per child, so the cost grows with
                // the size of the subtree.
                itemsToCheck.Enqueue(item);

                while (itemsToCheck.Count > 0)
                {
                    var currentItem = itemsToCheck.Dequeue();
                    var childItems = await _context.Items
                        .Where(i => i.ParentItemId == currentItem.Id && 
                                    i.OrganizationId == user.OrganizationId)
                        .ToListAsync();

                    foreach (var child in childItems)
                    {
                        var property = await _context.ItemProperties
                            .Include(p => p.Item)
                            .FirstOrDefaultAsync(p => p.Item.Id == child.Id &&
                                                    p.PropertyName == request.PropertyName &&
                                                    p.Item.OrganizationId == user.OrganizationId);

                        if (property != null)
                            return Json(new { success = true, result = new { propertyId = property.Id, direction = PropertyReferenceDirection.Child } });

                        itemsToCheck.Enqueue(child);
                    }
                }
            }
            
            return Json(new { success = false, message = "Property not found" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding property by name");
            // The exception's own message is sent back to the caller.
            return Json(new { success = false, message = ex.Message });
        }
    }
}
