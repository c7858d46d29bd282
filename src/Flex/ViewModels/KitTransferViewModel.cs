using System.ComponentModel.DataAnnotations;
using System.Linq;


namespace Flex.ViewModels;

/// <summary>
/// GetQuantityForItem finds an item's quantity from several sources, checked in a fixed order.
/// </summary>
public class KitTransferViewModel
{
    public int KitId { get; set; }
    public string? KitName { get; set; }
    
    [Required(ErrorMessage = "Source location is required")]
    [Display(Name = "Source Location")]
    public int SourceLocationId { get; set; }
    public string? SourceLocationName { get; set; }
    
    [Required(ErrorMessage = "Destination location is required")]
    [Display(Name = "Destination Location")]
    public int DestinationLocationId { get; set; }
    public string? DestinationLocationName { get; set; }
        
    [Display(Name = "Allow partial transfer")]
    public bool AllowPartialTransfer { get; set; }
    
    [Display(Name = "Notes (Optional)")]
    public string? Notes { get; set; }
    
    // Helper method to safely get quantity for an item from transfer request
    public int GetQuantityForItem(int itemId)
    {
        // First check RawQuantities dictionary if available
        if (RawQuantities != null && RawQuantities.TryGetValue(itemId.ToString(), out string? rawQty))
        {
            
            // A RawQuantities entry is used only if it parses to a positive int. Text such as
            // "abc" or "0" falls through to the next source.
            if (int.TryParse(rawQty, out int parsedQty) && parsedQty > 0)
            {
                return parsedQty;
            }
        }
        
        // Check transfer item quantities
        foreach (var item in Items)
        {
            // Only transfer lines that selected this item are checked. The first matching line
            // that yields a positive value wins.
            if (item.SelectedItemIds.Contains(itemId))
            {
                // Check if we have parsed quantities
                if (item.Quantities != null && item.Quantities.TryGetValue(itemId, out int qty) && qty > 0)
                {
                    return qty;
                }
                
                // Check explicit quantities as fallback
                if (item.ExplicitQuantities != null)
                {
                    // Only the first entry with the "itemId:" prefix is tried. "12:3" gives 3 for
                    // item 12. A malformed first entry is not retried with later ones.
                    var explicitQty = item.ExplicitQuantities.FirstOrDefault(q => q.StartsWith($"{itemId}:"));
                    if (explicitQty != null)
                    {
                        var parts = explicitQty.Split(':');
                        if (parts.Length == 2 && int.TryParse(parts[1], out int explicitQtyValue) && explicitQtyValue > 0)
                        {
                            return explicitQtyValue;
                        }
                    }
                }
                
                // Check if there's a default quantity on the item
                if (item.Quantity > 0)
                {
                    // The line's own Quantity is returned even though it applies to the whole
                    // line, not to this item id.
                    return item.Quantity;
                }
            }
        }
        
        // Check custom items
        foreach (var customItem in CustomItems)
        {
            // Custom items are checked only after every selected transfer line gave nothing.
            if (customItem.ItemId == itemId && customItem.Quantity > 0)
            {
                return customItem.Quantity;
            }
        }
        
        // Default to 1 if we couldn't find a quantity
        
        return 1;
    }

    public List<KitTransferItemViewModel> Items { get; set; } = new List<KitTransferItemViewModel>();
    public List<CustomItemViewModel> CustomItems { get; set; } = new List<CustomItemViewModel>();
    
    // Raw quantities dictionary to handle item quantities safely without security attribute issues
    public Dictionary<string, string> RawQuantities { get; set; } = new Dictionary<string, string>();
}

public class KitTransferItemViewModel
{
    public int KitItemId { get; set; }
    public string? TemplateName { get; set; }
    public string? TemplateDescription { get; set; }
    public int Quantity { get; set; }
    public int MatchedQuantity { get; set; }
    /// <summary>
    /// Complete once matched reaches the required quantity. A Quantity of 0 is always complete.
    /// </summary>
    public bool IsComplete => MatchedQuantity >= Quantity;
    public bool HasParentInKit { get; set; }
    public int? ParentKitItemId { get; set; }
    
    // Category properties
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }

    public List<MatchedItemViewModel> MatchedItems { get; set; } = new List<MatchedItemViewModel>();
    public List<int> SelectedItemIds { get; set; } = new List<int>();
    

    
    // Dictionary to store quantities for each item ID
    public Dictionary<int, int> Quantities { get; set; } = new Dictionary<int, int>();
    
    // Explicit quantity values as an array of strings (format: "itemId:quantity")
    public List<string> ExplicitQuantities { get; set; } = new List<string>();
}

public class CustomItemViewModel
{
    public int ItemId { get; set; }
    public int Quantity { get; set; } = 1;
}
