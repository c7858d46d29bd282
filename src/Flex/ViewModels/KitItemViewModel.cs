using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

/// <summary>
/// New items use TempId before they have a database Id.
/// </summary>
public class KitItemViewModel
{
    public int Id { get; set; }
    
    // Temporary unique ID for new items created in the UI before saving
    // This helps identify relationships between items before they're saved to the database
    public int TempId { get; set; }
    
    public int KitId { get; set; }
    
    [Required]
    [Display(Name = "Item Name")]
    public string Name { get; set; } = null!;
    
    [Display(Name = "Description")]
    public string? Description { get; set; }
    
    // Parent-child relationship support
    public int? ParentKitItemId { get; set; }
    public string? ParentItemName { get; set; }
    public string? ParentName { get; set; }
    
    // Calculated property indicator
    public bool HasCalculatedProperties { get; set; }
    
    // Category support
    public int? CategoryId { get; set; }
    public ItemCategory? Category { get; set; }
    
    // Item Template support
    public int? ItemTemplateId { get; set; }
    public string? ItemTemplateName { get; set; }
    
    // Item Type support
    public int? ItemTypeId { get; set; }
    public string? ItemTypeName { get; set; }
    
    // Kit Source Tracking support
    public int? SourceKitId { get; set; }
    public int? SourceKitItemId { get; set; }
    public string? SourceKitName { get; set; }
    
    // Tracking fields for property changes
    public string? DeletedPropertyIds { get; set; } // Comma-separated list of deleted property IDs
    
    /// <summary>
    /// Rejects zero and negative quantities. The default of 1 already meets the rule.
    /// </summary>
    [Display(Name = "Quantity")]
    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; } = 1;

    public List<KitItemViewModel> ChildItems { get; set; } = new List<KitItemViewModel>();
    
    // Flag to control whether category defaults should be applied when saving
    // Set to false when user is manually modifying properties after detaching from category
    public bool ApplyCategoryDefaults { get; set; } = true;
    
    // Properties support for dynamic property editing in the UI
    public List<ItemPropertyViewModel> Properties { get; set; } = new List<ItemPropertyViewModel>();
}
