/*
 * Plain data carriers for pairing an item template's properties with a template builder's
 * properties. PropertyMappingViewModel holds both sides' IDs and names, their property lists,
 * suggested pairings, the affected inventory count and current prices. GetPropertyMappingRequest
 * carries only the two IDs that select the pairing. Nothing here computes or validates anything.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.ViewModels.Items;

/// <summary>
/// ViewModel for assigning an ItemTemplate to a TemplateBuilder with property mapping
/// </summary>
public class PropertyMappingViewModel
{
    public int ItemTemplateId { get; set; }
    public string ItemName { get; set; } = string.Empty;

    public int TemplateBuilderId { get; set; }
    public string TemplateBuilderName { get; set; } = string.Empty;

    public List<ItemPropertyForMapping> ItemProperties { get; set; } = new();
    public List<TBPropertyForMapping> TBProperties { get; set; } = new();
    /// <summary>
    /// Each suggestion names one item property and one TB property, by ID and by name, plus an
    /// optional matched option.
    /// </summary>
    public List<PropertyMappingSuggestion> Suggestions { get; set; } = new();

    public int AffectedInventoryCount { get; set; }

    public decimal? CurrentCost { get; set; }
    public decimal? CurrentUnitPrice { get; set; }
}

public class ItemPropertyForMapping
{
    public int Id { get; set; }
    public string PropertyName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Text" when the builder of this object sets no data type.
    /// </summary>
    public string DataType { get; set; } = "Text";
    public string? PropertyValue { get; set; }
    public bool IsLocalProperty { get; set; }
}

public class TBPropertyForMapping
{
    public int Id { get; set; }
    public string PropertyName { get; set; } = string.Empty;
    public string DataType { get; set; } = "Text";
    public int DisplayOrder { get; set; }
    public bool ExcludeFromCombinations { get; set; }
    public List<TBPropertyOptionForMapping> Options { get; set; } = new();
}

public class TBPropertyOptionForMapping
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool IsHidden { get; set; }
    /// <summary>Per-option category IDs. "None" option has an empty list (clears direct categories).</summary>
    public List<int> CategoryIds { get; set; } = new();
}

public class PropertyMappingSuggestion
{
    public int ItemPropertyId { get; set; }
    public int TBPropertyId { get; set; }
    public int? MatchedOptionId { get; set; }

    public string ItemPropertyName { get; set; } = string.Empty;
    public string TBPropertyName { get; set; } = string.Empty;
    public string? MatchedOptionValue { get; set; }
    /// <summary>
    /// A free-form string that starts as "low"; no set of allowed values is enforced here.
    /// </summary>
    public string Confidence { get; set; } = "low";
}

public class GetPropertyMappingRequest
{
    public int ItemTemplateId { get; set; }
    public int TemplateBuilderId { get; set; }
}
