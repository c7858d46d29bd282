using System.Text.RegularExpressions;
using Flex.Models;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The steps SaveCalculationById runs in order, and the path and name helpers the property
/// loaders, GetCalculationReferences and FindPropertyByName call.
/// </summary>
public partial class CalculationsController
{
    /// <summary>
    /// The calculation with its references, its item or template property, scoped to the caller's
    /// organization; null when there is none.
    /// </summary>
    private async Task<PropertyCalculation?> LoadCalculationWithReferencesAsync(int calculationId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return null;

        return await _context.PropertyCalculations
            .Include(c => c.PropertyReferences)
            .Include(c => c.Property).ThenInclude(p => p!.Item)
            .Include(c => c.TemplateProperty).ThenInclude(tp => tp!.ItemTemplate)
            .FirstOrDefaultAsync(c => c.Id == calculationId &&
                ((c.Property != null && c.Property.Item.OrganizationId == user.OrganizationId) ||
                 (c.TemplateProperty != null && c.TemplateProperty.ItemTemplate.OrganizationId == user.OrganizationId)));
    }

    /// <summary>
    /// The syntax check (parentheses); null when the expression is well formed. References ({id})
    /// and global variables ($Name) stand for numbers, so the check sees each as 1.
    /// </summary>
    private IActionResult? ValidateExpressionFormat(string expression)
    {
        var valueForm = Regex.Replace(expression, @"\{[0-9a-fA-F-]{36}\}|\$[A-Za-z][A-Za-z0-9_]*", "1");
        var errors = _calculationService.GetExpressionErrors(valueForm).ToList();
        return errors.Count == 0 ? null : Json(new { success = false, error = string.Join(" ", errors) });
    }

    /// <summary>
    /// Every {guid} placeholder must be one of this calculation's references; null when they all are.
    /// </summary>
    private Task<IActionResult?> ValidateExpressionAsync(PropertyCalculation calculation, string expression, bool autoSave)
    {
        var referenceIds = calculation.PropertyReferences.Select(r => r.Id).ToHashSet();
        var unknown = Regex.Matches(expression, @"\{([0-9a-fA-F-]{36})\}")
            .Select(m => Guid.Parse(m.Groups[1].Value))
            .Where(id => !referenceIds.Contains(id))
            .ToList();

        IActionResult? result = unknown.Count == 0
            ? null
            : Json(new { success = false, error = "The expression uses a reference that is not part of this calculation.", autoSave });
        return Task.FromResult(result);
    }

    private async Task SaveCalculationChangesAsync(PropertyCalculation calculation, SaveCalculationByIdRequest request)
    {
        calculation.Expression = request.ExpressionTemplate;
        if (request.IsEnabled.HasValue)
        {
            calculation.IsEnabled = request.IsEnabled.Value;
        }
        if (!string.IsNullOrWhiteSpace(request.PropertyName))
        {
            calculation.Name = request.PropertyName;
        }
        calculation.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Evaluates an enabled calculation and stores the value on its property; null on success, the
    /// error answer when the saved expression cannot be evaluated.
    /// </summary>
    private async Task<IActionResult?> ExecuteCalculationAsync(PropertyCalculation calculation)
    {
        if (!calculation.IsEnabled) return null;
        try
        {
            if (calculation.TemplateProperty != null)
            {
                // Template calculations have no item: their value comes from the template's own properties.
                calculation.TemplateProperty.PropertyValue = await _calculationService.EvaluateTemplateCalculationAsync(calculation);
                await _context.SaveChangesAsync();
            }
            else
            {
                // Stores the value on the item property itself.
                await _calculationService.EvaluateCalculationAsync(calculation);
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Calculation {CalculationId} was saved but could not be evaluated", calculation.Id);
            return Json(new { success = false, calculationId = calculation.Id, error = "The calculation was saved but could not be evaluated: " + ex.Message });
        }
    }

    private async Task RebuildCalculationDependenciesAsync(int calculationId)
    {
        var references = await _context.CalculationPropertyReferences
            .Where(r => r.PropertyCalculationId == calculationId)
            .ToListAsync();
        foreach (var reference in references)
        {
            await _dependencyService.UpdateDependenciesForPropertyReferenceAsync(reference);
        }
    }

    /// <summary>The path from the calculation's item up to a parent or down to a child, e.g. "Rack → Shelf".</summary>
    private async Task<string> BuildHierarchyPath(int fromItemId, int toItemId, PropertyReferenceDirection direction) => direction switch
    {
        PropertyReferenceDirection.Parent => await _dependencyService.BuildParentHierarchyPathAsync(fromItemId, toItemId) ?? string.Empty,
        PropertyReferenceDirection.Child => await _dependencyService.BuildChildHierarchyPathAsync(fromItemId, toItemId) ?? string.Empty,
        _ => string.Empty
    };

    private async Task<string> BuildHierarchyPath(CalculationPropertyReference reference) =>
        await _dependencyService.GetHierarchyPathForPropertyReferenceAsync(reference) ?? reference.HierarchyPath;

    /// <summary>
    /// The property's name, after its item path for parent and child references; a self reference
    /// whose name another reference of the calculation shares is prefixed with its item's name.
    /// </summary>
    private static string BuildReferenceDisplayName(CalculationPropertyReference reference, List<CalculationPropertyReference> allReferences)
    {
        static string NameOf(CalculationPropertyReference r) =>
            r.ReferencedProperty?.PropertyName ?? r.ReferencedTemplateProperty?.PropertyName ?? r.DisplayName;

        var name = NameOf(reference);
        if (reference.Direction != PropertyReferenceDirection.Self)
        {
            return string.IsNullOrEmpty(reference.HierarchyPath) ? name : $"{reference.HierarchyPath}.{name}";
        }

        var shared = allReferences.Any(r => r.Id != reference.Id && NameOf(r) == name);
        var itemName = reference.ReferencedProperty?.Item?.Name ?? reference.ReferencedTemplateProperty?.ItemTemplate?.Name;
        return shared && !string.IsNullOrEmpty(itemName) ? $"{itemName}.{name}" : name;
    }

    /// <summary>
    /// Resolves "ItemPath.Property" (e.g. "Rack.Shelf.Width"): first on an ancestor whose path
    /// matches, then on a descendant; null when neither has it.
    /// </summary>
    private async Task<IActionResult?> ParseQualifiedPropertyPathAsync(int itemId, string qualifiedName, int calculationId)
    {
        var cut = qualifiedName.LastIndexOf('.');
        var itemPath = qualifiedName[..cut];
        var propertyName = qualifiedName[(cut + 1)..];
        if (itemPath.Length == 0 || propertyName.Length == 0) return null;

        var parentProperty = await FindPropertyAsync(itemId, propertyName, itemPath);
        if (parentProperty != null)
            return Json(new { success = true, result = new { propertyId = parentProperty.Id, direction = PropertyReferenceDirection.Parent, alias = qualifiedName } });

        var childProperty = await FindPropertyInChildByPathAsync(itemId, itemPath, propertyName);
        if (childProperty != null)
            return Json(new { success = true, result = new { propertyId = childProperty.Id, direction = PropertyReferenceDirection.Child, alias = qualifiedName } });

        _logger.LogDebug("No property {Name} found by path for item {ItemId} (calculation {CalculationId})", qualifiedName, itemId, calculationId);
        return null;
    }
}
