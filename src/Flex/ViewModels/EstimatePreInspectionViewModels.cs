/*
 * Forms for pre-inspection checklist templates, nested three levels deep: a template holds
 * sections, and each section holds items, both with a DisplayOrder. An item can carry its own
 * status field type and custom status options, beside the template-wide ones. Both item fields are
 * nullable, so an item may carry neither. The template form has Required and StringLength checks
 * on its name and description; the section and item shapes carry no validation attributes.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>The header form of a pre-inspection checklist template (create and edit), with its
/// sections and items for the edit page.</summary>
public class EstimatePreInspectionTemplateViewModel
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public InspectionStatusFieldType StatusFieldType { get; set; }
    /// <summary>
    /// Starts as an empty list, but its nullable type allows it to be set to null.
    /// </summary>
    public List<string>? CustomStatusOptions { get; set; } = new();
    public bool IsDefault { get; set; }
    public List<EstimatePreInspectionSectionViewModel> Sections { get; set; } = new();
}

public class EstimatePreInspectionSectionViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Orders the sections within one template; items have their own DisplayOrder within a section.
    /// </summary>
    public int DisplayOrder { get; set; }
    public bool HasSectionNotes { get; set; }
    public List<EstimatePreInspectionItemViewModel> Items { get; set; } = new();
}

public class EstimatePreInspectionItemViewModel
{
    public int Id { get; set; }
    public string ItemText { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool HasItemNotes { get; set; }
    /// <summary>
    /// Null means the item sets no status field type of its own.
    /// </summary>
    public InspectionStatusFieldType? StatusFieldTypeOverride { get; set; }
    public List<string>? CustomStatusOptionsOverride { get; set; }
}
