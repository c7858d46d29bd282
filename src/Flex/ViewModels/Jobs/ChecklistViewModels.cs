/*
 * Holds the data for a checklist editor page and the values posted back from it.
 * ChecklistEditViewModel sets a template-level status field type and custom options, and holds
 * ordered sections of ordered items. An item may override the status type, and its Get methods
 * fall back to the template values passed in. SaveChecklistViewModel carries posted status and
 * note values in dictionaries keyed by int.
 */
using Flex.ViewModels.Jobs.Details;
using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// ViewModel for the checklist editor page.
/// Supports both individual job checklists and shared checklists for multi-service jobs.
/// </summary>
public class ChecklistEditViewModel
{
    public int JobId { get; set; }
    public int PreInspectionId { get; set; }
    public string JobNumber { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string? CustomTitle { get; set; }
    public bool IsEditable { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? LockedDate { get; set; }
    public bool IncludeInPdf { get; set; } = true;
    public InspectionStatusFieldType StatusFieldType { get; set; }
    /// <summary>
    /// Template-wide options; GetEffectiveCustomOptions returns this list unless the item overrides
    /// to Custom with its own list.
    /// </summary>
    public List<string> CustomStatusOptions { get; set; } = new();
    public List<ChecklistSectionViewModel> Sections { get; set; } = new();
}

public class ChecklistSectionViewModel
{
    public int SectionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public List<ChecklistItemViewModel> Items { get; set; } = new();
    public bool HasSectionNotes { get; set; }
    public string? SectionNotes { get; set; }
}

public class ChecklistItemViewModel
{
    public int ItemId { get; set; }
    public int? TemplateItemId { get; set; }
    public string ItemText { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public bool HasItemNotes { get; set; }
    public string? StatusValue { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Null means the item follows the template; both HasStatusOverride and GetEffectiveStatusType
    /// test this value.
    /// </summary>
    public InspectionStatusFieldType? StatusFieldTypeOverride { get; set; }
    public List<string>? CustomStatusOptionsOverride { get; set; }
    
    public bool HasStatusOverride => StatusFieldTypeOverride.HasValue;
    
    public InspectionStatusFieldType GetEffectiveStatusType(InspectionStatusFieldType templateDefault)
    {
        // An override always wins: an override of Custom returns Custom whatever templateDefault
        // is, and no override returns templateDefault unchanged.
        return StatusFieldTypeOverride ?? templateDefault;
    }
    
    public List<string> GetEffectiveCustomOptions(List<string> templateOptions)
    {
        // Both conditions are needed, so an item overriding to a non-Custom type, or to Custom
        // with a null list, still gets templateOptions. The chosen list is returned by reference,
        // so editing the result edits the item or the template list.
        if (StatusFieldTypeOverride == InspectionStatusFieldType.Custom && 
            CustomStatusOptionsOverride != null)
        {
            return CustomStatusOptionsOverride;
        }
        return templateOptions;
    }
}

/// <summary>
/// ViewModel for creating/saving a checklist.
/// </summary>
public class SaveChecklistViewModel
{
    public int JobId { get; set; }
    public string? CustomTitle { get; set; }
    public bool IncludeInPdf { get; set; }
    public bool RedirectToEdit { get; set; }
    /// <summary>
    /// The dictionaries themselves may be null when nothing was posted, and each value may also be
    /// null, so check both before use.
    /// </summary>
    public Dictionary<int, string?>? ItemStatus { get; set; }
    public Dictionary<int, string?>? ItemNotes { get; set; }
    public Dictionary<int, string?>? SectionNotes { get; set; }
}
