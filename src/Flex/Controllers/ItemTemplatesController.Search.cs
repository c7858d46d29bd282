using Flex.Models;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    /// <summary>
    /// Splits template rows into the picker's unique-item rows: items whose own name, properties or
    /// categories differ from their template become a row of their own (isUnique, with their ids in
    /// uniqueItemIds), and the template row keeps the rest of the stock. Every row comes back in one
    /// shape, so the later steps can read isUnique and the unique-item fields on any row.
    /// </summary>
    private async Task<List<object>> DetectUniqueItems(List<object> results, List<int> locIdList, List<int> catIdList, int organizationId)
    {
        var expanded = await ExpandTemplateVariantsAsync(results, locIdList, catIdList);
        var rows = new List<object>(expanded.Count);
        foreach (var row in expanded)
        {
            var values = row.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(row));
            bool isUnique = values.GetValueOrDefault("isVariant") as bool? ?? false;
            rows.Add(new
            {
                id = (int)values["id"]!,
                name = (string?)values["name"],
                description = (string?)values["description"],
                categoryName = (string?)values["categoryName"],
                inStock = (int)values["inStock"]!,
                defaultCost = (decimal)values["defaultCost"]!,
                defaultPrice = (decimal)values["defaultPrice"]!,
                isUnique,
                uniqueItemIds = (string?)values.GetValueOrDefault("variantItemIds"),
                displayName = (string?)values.GetValueOrDefault("customName"),
                originalName = (string?)values.GetValueOrDefault("originalTemplateName"),
                propertyDiffs = (object[]?)values.GetValueOrDefault("itemProperties"),
                categoryDiffs = (object[]?)values.GetValueOrDefault("categoryChanges"),
                actualCost = (decimal?)values.GetValueOrDefault("marginalCost"),
                actualPrice = (decimal?)values.GetValueOrDefault("marginalPrice")
            });
        }
        return rows;
    }

    /// <summary>
    /// An item in transit that differs from its template (its own name, or a property value that
    /// is not the template's): it counts toward that template's unique rows.
    /// </summary>
    private static bool IsTransitSingle(Item item, Dictionary<int, Dictionary<string, string>> templateProps)
    {
        if (item.IsNameOverwritten) return true;
        var map = item.TemplateId.HasValue ? templateProps.GetValueOrDefault(item.TemplateId.Value) : null;
        return item.Properties != null && item.Properties.Any(p =>
            !string.Equals(p.PropertyName, "_baseline", StringComparison.OrdinalIgnoreCase)
            && (map == null || !map.TryGetValue(p.PropertyName, out var templateValue) || templateValue != (p.PropertyValue ?? "")));
    }

    /// <summary>An item in transit that matches its template: it counts toward the template row.</summary>
    private static bool IsTransitUnion(Item item, Dictionary<int, Dictionary<string, string>> templateProps) =>
        !IsTransitSingle(item, templateProps);
}
