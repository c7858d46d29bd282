using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.ViewModels.Requests;
using Flex.Data;
using Flex.Models;
using static Flex.Models.ActionHistoryRecord;

namespace Flex.Controllers;

public partial class CalculationsController : Controller
{
    private async Task<ItemProperty?> FindPropertyInChildByPathAsync(int fromItemId, string itemPath, string propertyName)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return null;
        
        var queue = new Queue<(int itemId, string currentPath)>();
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
                
                queue.Enqueue((child.Id, childPath));
            }
        }
        
        return null;
    }
    public async Task<IActionResult> AddPropertyReference([FromBody] AddPropertyReferenceRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, error = "User not found" });

        var calculation = await _context.PropertyCalculations.FindAsync(request.CalculationId);
        if (calculation == null)
            return Json(new { success = false, error = "Calculation not found" });

        // Verify ownership
        bool canModify = await _context.ItemProperties
            .Where(p => p.Id == calculation.TargetPropertyId)
            .Select(p => p.Item)
            .AnyAsync(i => i.UserId == user.Id || i.OrganizationId == user.OrganizationId);

        if (!canModify)
            return Json(new { success = false, error = "Not authorized" });

        var validTypes = new[] { "property", "tag", "childItem", "parentItem", "itemName", "variable" };
        if (!validTypes.Contains(request.ReferenceType))
            return Json(new { success = false, error = "Invalid reference type" });

        

        var newReference = new CalculationPropertyReference
        {
            Id = Guid.NewGuid(),
            PropertyCalculationId = request.CalculationId,
            ReferenceType = request.ReferenceType,
            VariableName = request.VariableName,
            DisplayName = request.DisplayName,
            Order = request.Order
        };

        newReference.ReferencedPropertyId = request.ReferencedPropertyId;
        newReference.ReferencedTagPropertyId = request.ReferencedTagPropertyId;
        newReference.ReferencedTagName = request.ReferencedTagName;
        newReference.ReferencedItemId = request.ReferencedItemId;
        newReference.ReferencedItemPath = request.ReferencedItemPath;
        newReference.ReferencedItemPropertyName = request.ReferencedItemPropertyName;

        // Record action history after adding reference
        if (newReference != null && !string.IsNullOrEmpty(request.DisplayName) && calculation.TargetPropertyId > 0)
        {
            var calcDisplayValue = $"[calculation:\"{calculation.Name}\":\"{calculation.Id}\"]";
            
            _context.CalculationPropertyReferences.Add(newReference);
            await _context.SaveChangesAsync();
            
            // Reload to get the ID
            var reloadedReference = await _context.CalculationPropertyReferences
                .FirstOrDefaultAsync(r => r.Id == newReference.Id);
            
            var actionRef = new ActionHistoryRecord
            {
                Category = RecordCategory.Property,
                Action = RecordAction.Create,
                PropertyId = calculation.TargetPropertyId,
                Property = await _context.ItemProperties.Include(i=>i.Item).FirstOrDefaultAsync(i => i.Id == calculation.TargetPropertyId),
                Calculation = calculation,
                ReferenceType = request.ReferenceType,
                FieldName = "references",
                NewValue = request.DisplayName,
                DisplayValue = calcDisplayValue,
                TargetDisplayValue = request.ReferenceType + " reference: " + request.DisplayName,
                ReferenceId = request.ReferencedPropertyId ?? request.ReferencedTagPropertyId ?? null,
                PropertyReferenceId = reloadedReference?.Id,
                CalculationReferenceId = newReference.Id
            };
            
            var actionHistoryEntry = await _context.ActionHistoryEntries.FirstOrDefaultAsync(a => a.Id == actionRef.ActionHistoryEntryId);
            if (actionHistoryEntry is not null)
            {
                actionRef.ActionHistoryEntry = actionHistoryEntry;
                _context.ActionHistoryRecords.Add(actionRef);
                await _context.SaveChangesAsync();
            }
            
            return Json(new { success = true, reference = new { id = newReference.Id } });
        }

        _context.CalculationPropertyReferences.Add(newReference);
        await _context.SaveChangesAsync();

        return Json(new { success = true, reference = new { id = newReference.Id } });
    }

    // POST: Remove reference from calculation
    [HttpPost]
    public async Task<IActionResult> RemovePropertyReference([FromBody] RemovePropertyReferenceRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, error = "User not found" });

        var reference = await _context.CalculationPropertyReferences
            .Include(r => r.PropertyCalculation)
            .FirstOrDefaultAsync(r => r.Id == request.ReferenceId);

        if (reference == null)
            return Json(new { success = false, error = "Reference not found" });

        // Verify ownership
        bool canModify = await _context.ItemProperties
            .Where(p => p.Id == reference.PropertyCalculation.TargetPropertyId)
            .Select(p => p.Item)
            .AnyAsync(i => i.UserId == user.Id || i.OrganizationId == user.OrganizationId);

        if (!canModify)
            return Json(new { success = false, error = "Not authorized" });

        // Record action history before deleting reference
        if (reference != null && !string.IsNullOrEmpty(reference.DisplayName) && reference.PropertyCalculation.TargetPropertyId > 0)
        {
            var calcDisplayValue = $"[calculation:\"{reference.PropertyCalculation.Name}\":\"{reference.PropertyCalculation.Id}\"]";
                
            var actionRef = new ActionHistoryRecord
            {
                Category = RecordCategory.Property,
                Action = RecordAction.Delete,
                PropertyId = reference.PropertyCalculation.TargetPropertyId,
                Property = await _context.ItemProperties.Include(i=>i.Item).FirstOrDefaultAsync(i => i.Id == reference.PropertyCalculation.TargetPropertyId),
                Calculation = reference.PropertyCalculation,
                ReferenceType = reference.ReferenceType,
                FieldName = "references",
                OldValue = reference.DisplayName,
                DisplayValue = calcDisplayValue,
                TargetDisplayValue = reference.ReferenceType + " reference: " + reference.DisplayName,
                ReferenceId = reference.ReferencedPropertyId ?? reference.ReferencedTagPropertyId ?? null,
                PropertyReferenceId = reference.Id,
                CalculationReferenceId = reference.Id
            };
                
            var actionHistoryEntry = await _context.ActionHistoryEntries.FirstOrDefaultAsync(a => a.Id == actionRef.ActionHistoryEntryId);
            if (actionHistoryEntry is not null)
            {
                actionRef.ActionHistoryEntry = actionHistoryEntry;
                _context.ActionHistoryRecords.Add(actionRef);
                await _context.SaveChangesAsync();
            }
        }

        _context.CalculationPropertyReferences.Remove(reference);
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    /// <summary>
    /// Find a property by tag name and parent item name in the hierarchy
    /// Format: #[parentItemName].#[tagName] or just #[tagName] if no parent
    /// </summary>
    public async Task<IActionResult> FindPropertyByName([FromQuery] FindPropertyByNameRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, error = "User not found" });

        // Parse the Tag name to extract parent name and tag name
        // Format can be: "Tag" or "ParentItem.Tag" or "ParentItem.GrandParent.Tag"
        var parts = request.name.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries);
        
        if (parts.Length == 0)
            return Json(new { success = false, error = "Property not found" });

        var propertyName = parts[^1]; // Last part is the property name
        var parentItemNames = parts.Length > 1 ? parts[..^1] : Array.Empty<string>();

        if (parentItemNames.Length == 0)
        {
            // No parent specified, search in current item
            var currentItem = await _context.Items.FirstOrDefaultAsync(i => i.Id == request.currentItemId && i.OrganizationId == user.OrganizationId);
            if (currentItem == null)
                return Json(new { success = false, error = "Current item not found" });

            var property = await FindPropertyInItemAsync(currentItem, propertyName, user.OrganizationId);
            return Json(new { success = property != null, property = property != null ? MapPropertyToDto(property) : null });
        }
        else
        {
            // Search in parent item with specified name
            var parentItemName = parentItemNames[^1]; // Last parent name
            var parentItem = await FindAncestorByName(request.allParents.Select(p => p.Id).ToList(), parentItemName, user.OrganizationId);

            if (parentItem == null)
                return Json(new { success = false, error = $"Parent item '{parentItemName}' not found" });

            var property = await FindPropertyInItemAsync(parentItem, propertyName, user.OrganizationId);
            return Json(new { success = property != null, property = property != null ? MapPropertyToDto(property) : null });
        }
    }

    /// <summary>
    /// Find a property by tag name in an item or its children (breadth-first search)
    /// </summary>
    private async Task<ItemProperty?> FindPropertyInItemAsync(Item item, string propertyName, int organizationId )
    {
        // First, check if this item has the property
        var property = await _context.ItemProperties
            .FirstOrDefaultAsync(p => p.ItemId == item.Id && p.PropertyName == propertyName);

        if (property != null)
            return property;

        // If not found, check children
        var children = await _context.Items
            .Where(i => (i.ParentItemId == item.Id || i.PrototypeId == item.Id) && i.OrganizationId == organizationId)
            .ToListAsync();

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
        if (parentIdsValue.Count == 0)
            return null;
        
        var queue = new Queue<int>();
        var visitedIds = new HashSet<int>();
        
        // Only add valid (non-null) parent IDs to the queue
        foreach (var parentId in parentIdsValue)
        {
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
            
            if (currentItem == null) continue;
            
            // Check if this item matches the name
            if (currentItem.Name == name)
                return currentItem;
            
            // Check if we have a parent to traverse up
            var parent = await _context.Items.FirstOrDefaultAsync(i => i.Id == currentItem.ParentItemId);
            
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
                return referenceValueMap.TryGetValue(placeholder, out var value) ? value : placeholder;
            }
        );

        return result;
    }
}
