/*
 * Finds item properties and ancestor items in an organization-scoped item hierarchy and
 * substitutes referenced values into calculation expressions. Property lookups search downward
 * from an item, either by a dotted child path or through children and prototype-linked items,
 * while the ancestor lookup walks up parent links. Item queries are limited to one organization,
 * taken from the signed-in user or passed in by the caller. The endpoint checks for a signed-in
 * user and answers with JSON, and EvaluateExpression does plain text substitution.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.ViewModels.Requests;
using Flex.Data;
using Flex.Models;

namespace Flex.Controllers;

public partial class CalculationsController : Controller
{
    /// <summary>
    /// Breadth-first search down from fromItemId that builds a dotted path for each descendant. A
    /// child matches if its full path or its bare name equals itemPath. For example, itemPath "A.B"
    /// matches child B of A, whose path is built as "A" then "A.B". It returns the first matching
    /// descendant that has the property, or null when there is no signed-in user or nothing
    /// matches.
    /// </summary>
    private async Task<ItemProperty?> FindPropertyInChildByPathAsync(int fromItemId, string itemPath, string propertyName)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return null;
        
        var queue = new Queue<(int itemId, string currentPath)>();
        // The starting item gets an empty path, so its direct children's paths are their bare
        // names.
        queue.Enqueue((fromItemId, ""));
        
        while (queue.Count > 0)
        {
            var (currentItemId, currentPath) = queue.Dequeue();
            var children = await _context.Items.Where(i => i.ParentItemId == currentItemId && i.OrganizationId == user.OrganizationId).ToListAsync();
            
            foreach (var child in children)
            {
                var childPath = string.IsNullOrEmpty(currentPath) ? child.Name : $"{currentPath}.{child.Name}";
                
                if (childPath == itemPath || child.Name == itemPath)
                {
                    var property = await _context.ItemProperties
                        .Include(p => p.Item)
                        .FirstOrDefaultAsync(p => p.ItemId == child.Id && p.PropertyName == propertyName && p.Item.OrganizationId == user.OrganizationId);
                    
                    if (property != null)
                    {
                        return property;
                    }
                }
                
                // Every child is enqueued, even one that matched but lacked the property, so
                // deeper levels are still searched.
                queue.Enqueue((child.Id, childPath));
            }
        }
        
        return null;
    }

    /// <summary>
    /// Find a property by tag name in an item or its children (breadth-first search)
    /// </summary>
    private async Task<ItemProperty?> FindPropertyInItemAsync(Item item, string propertyName, int organizationId )
    {
        // First, check if this item has the property
        var property = await _context.ItemProperties
            .FirstOrDefaultAsync(p => p.ItemId == item.Id && p.PropertyName == propertyName);

        // The item's own property wins over any descendant's.
        if (property != null)
            return property;

        // If not found, check children
        var children = await _context.Items
            .Where(i => (i.ParentItemId == item.Id || i.PrototypeId == item.Id) && i.OrganizationId == organizationId)
            .ToListAsync();

        // Children are items whose parent or prototype is this item. The search checks each child,
        // then recurses into that child's children before moving to the next child.
        foreach (var child in children)
        {
            property = await _context.ItemProperties
                .FirstOrDefaultAsync(p => p.ItemId == child.Id && p.PropertyName == propertyName);

            if (property != null)
                return property;

            // Recursively search grandchildren
            var grandChildren = await _context.Items
                .Where(i => (i.ParentItemId == child.Id || i.PrototypeId == child.Id) && i.OrganizationId == organizationId)
                .ToListAsync();

            foreach (var grandChild in grandChildren)
            {
                // The recursion repeats the whole check on each grandchild: first its own
                // property, then its parent- or prototype-linked children.
                property = await FindPropertyInItemAsync(grandChild, propertyName, organizationId);
                if (property != null)
                    return property;
            }
        }

        return null;
    }

    /// <summary>
    /// Find an ancestor item by name (traversing up the hierarchy)
    /// </summary>
    private async Task<Item?> FindAncestorByName(IEnumerable<int?> parentIds, string name, int organizationId)
    {
        // Start from the given item and traverse up
        var parentIdsValue = parentIds.ToList();
        // An empty list of parent IDs gives null without querying.
        if (parentIdsValue.Count == 0)
            return null;
        
        var queue = new Queue<int>();
        var visitedIds = new HashSet<int>();
        
        // Only add valid (non-null) parent IDs to the queue
        foreach (var parentId in parentIdsValue)
        {
            // Null, zero and negative IDs are skipped. Duplicate IDs are enqueued only once
            // because of visitedIds.
            if (parentId.HasValue && parentId.Value > 0)
            {
                queue.Enqueue(parentId.Value);
                visitedIds.Add(parentId.Value);
            }
        }
        
        while (queue.Count > 0)
        {
            var currentItemId = queue.Dequeue();
            var currentItem = await _context.Items.FirstOrDefaultAsync(i => i.Id == currentItemId && i.OrganizationId == organizationId);
            
            // IDs that don't resolve to an item in the organization are skipped, not treated as a
            // failure.
            if (currentItem == null) continue;
            
            // Check if this item matches the name
            if (currentItem.Name == name)
                return currentItem;
            
            // Check if we have a parent to traverse up
            var parent = await _context.Items.FirstOrDefaultAsync(i => i.Id == currentItem.ParentItemId);
            
            // The walk continues upward only while the parent belongs to the same organization. A
            // root item, which has no parent, ends its branch.
            if (parent != null && parent.OrganizationId == organizationId)
            {
                queue.Enqueue(parent.Id);
            }
        }
        
        return null;
    }

    /// <summary>
    /// Get/calculate a referenced value
    /// </summary>
    public async Task<IActionResult> GetReferencedValue([FromBody] dynamic request)
    {
        var user = await _userManager.GetUserAsync(User);
        // A missing user is reported inside a JSON body, not through an HTTP error status.
        if (user == null)
            return Json(new { success = false, error = "User not found" });

        var referenceType = request.referenceType as string;
        
        return Json(new { success = true, value = (string)null, displayValue = (string)null });
    }

    /// <summary>
    /// Evaluate the calculation expression with substituted values
    /// </summary>
    private string EvaluateExpression(string expression, Dictionary<string, string> referenceValueMap)
    {
        // Replace all calculation placeholders {{Tag Name}} with their referenced values
        var result = System.Text.RegularExpressions.Regex.Replace(
            expression,
            @"\{\{([^}]+)\}\}",
            match =>
            {
                var placeholder = match.Value;
                // Map keys must include the braces, such as "{{Width}}". With the map
                // {"{{Width}}":"3"}, the expression "{{Width}} * 2" becomes "3 * 2". Placeholders
                // missing from the map stay unchanged.
                return referenceValueMap.TryGetValue(placeholder, out var value) ? value : placeholder;
            }
        );

        return result;
    }
}
