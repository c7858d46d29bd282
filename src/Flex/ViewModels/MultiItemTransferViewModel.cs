/*
 * Form model for moving several items from one location to another. It holds item rows, selected
 * ids and raw quantity strings keyed by text. It also carries optional template, kit, job, return
 * and sales-order context, hierarchy and partial-transfer options, and optional waypoints with a
 * transport vehicle. The Available lists supply the choices for the pickers.
 */
using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

public class MultiItemTransferViewModel
{
    [Required(ErrorMessage = "Source location is required")]
    [Display(Name = "From Location")]
    public int SourceLocationId { get; set; }
    public string? SourceLocationName { get; set; }
    
    [Required(ErrorMessage = "Destination location is required")]
    [Display(Name = "To Location")]
    public int DestinationLocationId { get; set; }
    public string? DestinationLocationName { get; set; }
        
    [Display(Name = "Based on Template")]
    public int? TemplateId { get; set; }
        
    public List<TransferItemViewModel> Items { get; set; } = new List<TransferItemViewModel>();
    /// <summary>
    /// Selected ids sit beside the Items rows; each TransferItemViewModel also has its own
    /// Quantity, validated to be at least 1.
    /// </summary>
    public List<int> SelectedItemIds { get; set; } = new List<int>();
    
    // Raw quantities dictionary to handle item quantities safely without security attribute issues
    public Dictionary<string, string> RawQuantities { get; set; } = new Dictionary<string, string>();
    
    // Transfer template
    public TransferTemplate? SelectedTemplate { get; set; }
    
    // Kit transfer context (when transferring against a kit record)
    public int? KitId { get; set; }
    public string? KitName { get; set; }
    
    // Job transfer context
    public int? JobId { get; set; }

    // Return transfer context
    public bool IsReturnTransfer { get; set; }
    
    

    // Hierarchical transfer options
    [Display(Name = "Include Child Items")]
    public bool IncludeChildren { get; set; }
    
    [Display(Name = "Include Parent Items")]
    public bool IncludeParent { get; set; }
    
    // Partial transfer option
    [Display(Name = "Allow partial transfer")]
    public bool AllowPartialTransfer { get; set; }
    
    // Notes for the transfer
    [Display(Name = "Transfer Notes")]
    public string? Notes { get; set; }
    

    
    // Sales Order ID for fulfillment tracking
    public int? SalesOrderId { get; set; }
    
    // Waypoint options
    [Display(Name = "Use Waypoints")]
    public bool UseWaypoints { get; set; }
    
    /// <summary>
    /// Only a nullable id is kept; its choices come from AvailableTransportVehicles, which is
    /// separate from AvailableLocations.
    /// </summary>
    [Display(Name = "Transport Vehicle")]
    public int? TransportVehicleId { get; set; }
    
    /// <summary>
    /// Item rows can point at a waypoint through DestinationWaypointId, so read this list together
    /// with Items when assigning stops.
    /// </summary>
    [Display(Name = "Waypoints")]
    public List<TransferWaypointViewModel> Waypoints { get; set; } = new List<TransferWaypointViewModel>();
    
    // Helper properties
    public IEnumerable<Location> AvailableTransportVehicles { get; set; } = new List<Location>();
    /// <summary>
    /// Each list starts empty, so a view can enumerate it without null checks even when nothing has
    /// been loaded.
    /// </summary>
    public IEnumerable<Location> AvailableLocations { get; set; } = new List<Location>();
    public IEnumerable<Item> AvailableItems { get; set; } = new List<Item>();
    public IEnumerable<TransferTemplate> AvailableTemplates { get; set; } = new List<TransferTemplate>();
    public IEnumerable<Kit> AvailableKits { get; set; } = new List<Kit>();
}
