using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

public class TransferItemViewModel
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = null!;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int LocationId { get; set; }
    public string? LocationPath { get; set; }
    public bool HasParent { get; set; }
    public int? ParentItemId { get; set; }
    
    // Enhanced for multi-item transfer
    public ItemSource Source { get; set; }
    public int? SourceId { get; set; }
    public int? TemplateId { get; set; }
    public string? TemplateName { get; set; }
    
    // Transfer quantities (for aggregated items)
    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; } = 1;
    
    // Default destination for transfer
    public int DestinationLocationId { get; set; }
    
    // Waypoint assignment for this item (optional, for waypoint-based transfers)
    public int? DestinationWaypointId { get; set; }
    public string? DestinationWaypointName { get; set; }
    

    
    // For bundle expansion
    public bool IsBundle { get; set; }
    public int? BundleId { get; set; }
}
