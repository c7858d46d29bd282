using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.ViewModels.Items;

/// <summary>
/// Preview shown when a user assigns an item template to a template builder,
/// before committing the ApplyPropertyMapping. Surfaces how the generated
/// name will change and what properties will be renamed/normalized so the
/// user can confirm or back out.
/// </summary>
public class AssignmentPreviewViewModel
{
    public int ItemTemplateId { get; set; }
    public string ItemName { get; set; } = string.Empty;

    public int TemplateBuilderId { get; set; }
    public string TemplateBuilderName { get; set; } = string.Empty;

    /// <summary>
    /// True if a Template–TB name match or any explicit renames would change
    /// the template's Name friendly field — i.e., you'd see a visible name update.
    /// </summary>
    public bool WillOverwriteName { get; set; }
    /// <summary>
    /// Null when no new name is generated, for example when WillOverwriteName is false.
    /// </summary>
    public string? NewGeneratedName { get; set; }

    public List<PropertyRenamePreview> PropertyRenames { get; set; } = new();
    public List<PropertyValueChangePreview> ValueChanges { get; set; } = new();
    public List<NewOptionPreview> NewOptions { get; set; } = new();

    /// <summary>
    /// Template-level properties with no linked TB property — the TB would create
    /// brand-new CalculationParameter records for them, duplicating what the
    /// Template already knows.
    /// </summary>
    public List<UnlinkedPropertyPreview> UnlinkedProperties { get; set; } = new();

    /// <summary>
    /// How many inventory items the apply will change, shown so the user can judge its reach.
    /// </summary>
    public int AffectedInventoryCount { get; set; }
    /// <summary>
    /// Cost carried over unchanged through the apply; null when the template has none.
    /// </summary>
    public decimal? PreservedCost { get; set; }
    public decimal? PreservedUnitPrice { get; set; }

    /// <summary>
    /// Categories the TB auto-applies and we'll add to the template.
    /// Listed names are the source names (e.g., "Laptops (type)") — they'll show
    /// in the badge as "Laptops" since the AutoCategory marker takes precedence.
    /// </summary>
    public List<CategoryChangePreview> CategoryAdditions { get; set; } = new();

    /// <summary>
    /// Existing user-defined or migration-created categories that have the same
    /// name as a TB auto-category. Applying the mapping will swap the template's
    /// direct link from the duplicate to the globally-unique auto-category.
    /// </summary>
    public List<DuplicateCategoryReplacement> DuplicateCategoryReplacements { get; set; } = new();

    /// <summary>
    /// Properties on the template whose values mapped to TB options flagged
    /// as carrying pricing (Cost or Unit Price checkboxes). On apply, these
    /// values convert to decimal, populate the Template's Cost/UnitPrice
    /// price fields, and are removed from the Template's Specifications
    /// JSON so they don't also appear as an advanced property.
    /// </summary>
    public List<PricingDesignationPreview> PricingDesignations { get; set; } = new();

    /// <summary>
    /// Template-level advanced properties whose values match a TB configurable
    /// property (categorization "skipped-by-default" in the matching UI). They
    /// stay on the template as informational CalculationParameter rows — I/O
    /// and Quantity Per Type don't live on TBs. Surfaced in the preview UI as
    /// a "keeping X" bucket so users see what we're deliberately NOT migrating.
    /// </summary>
    public List<RetainedCategoryPreview> RetainedCategories { get; set; } = new();
}

/// <summary>
/// A category that would be kept on the Template as a non-configurable
/// property. The TB doesn't carry the matching value, so the template
/// keeps its own record rather than silently deleting information.
/// </summary>
public class RetainedCategoryPreview
{
    /// <summary>
    /// Identifies the category to keep; CategoryName is only for display.
    /// </summary>
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
}

/// <summary>
/// A template property that would convert into a pricing input on apply.
/// OriginalPropertyName/Value describe the Template-side row; TargetName is
/// the TB option name that triggered the pricing designation (usually the
/// same as OriginalPropertyName, but the TB UI lets the customer rename
/// purely for the template's cost inputs).
/// </summary>
public class PricingDesignationPreview
{
    public string OriginalPropertyName { get; set; } = string.Empty;
    public string OriginalValue { get; set; } = string.Empty;
    /// <summary>
    /// May differ from OriginalPropertyName when the TB option was renamed.
    /// </summary>
    public string TargetName { get; set; } = string.Empty;
    /// <summary>Already-converted decimal string (e.g. "2330.00"), shown
    /// so the tech sees exactly what'll land in Template.Cost/UnitPrice.</summary>
    public string ConvertedValue { get; set; } = string.Empty;
}

public class PropertyRenamePreview
{
    public string OldName { get; set; } = string.Empty;
    /// <summary>
    /// Replaces OldName on the template; both are shown side by side in the preview.
    /// </summary>
    public string NewName { get; set; } = string.Empty;
}

public class PropertyValueChangePreview
{
    public string PropertyName { get; set; } = string.Empty;
    public string OldValue { get; set; } = string.Empty;
    /// <summary>
    /// Value after normalization to the matched TB option; OldValue is what the template holds now.
    /// </summary>
    public string NewValue { get; set; } = string.Empty;
}

public class NewOptionPreview
{
    public string PropertyName { get; set; } = string.Empty;
    /// <summary>
    /// An option value that does not yet exist on the TB property and would be added on apply.
    /// </summary>
    public string OptionValue { get; set; } = string.Empty;
}

/// <summary>
/// A template-level advanced property that will become a new standalone
/// TBProperty when the customer hits apply, because no existing TB property
/// has this name. Usually signals the TB config wasn't complete — customer
/// should consider whether they want to add the matching TB property before
/// applying, or just leave the new one in place.
/// </summary>
public class UnlinkedPropertyPreview
{
    public string PropertyName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because a template property can exist without a value.
    /// </summary>
    public string? Value { get; set; }
}

public class CategoryChangePreview
{
    public int CategoryId { get; set; }
    /// <summary>
    /// Clean name shown to users, as opposed to the raw Source text.
    /// </summary>
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>Raw source name from TB option (e.g., "Laptops (type)") — display the clean name, users can't match against this text otherwise.</summary>
    public string Source { get; set; } = string.Empty;
}

public class DuplicateCategoryReplacement
{
    /// <summary>
    /// The duplicate direct link removed on apply.
    /// </summary>
    public int OldCategoryId { get; set; }
    /// <summary>
    /// The auto-category that replaces OldCategoryId; both share CategoryName.
    /// </summary>
    public int NewCategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
}
