using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

public class SavePropertiesRequest
{
    [Required]
    public int ItemId { get; set; }
    
    [Required]
    public Dictionary<string, string> Properties { get; set; }
    
    // Flag to indicate if this is for an ItemTemplate
    public bool IsTemplate { get; set; }
    
    // Index for bulk-add items (the item's position in the selection)
    public int? TemplateItemIndex { get; set; }
}
