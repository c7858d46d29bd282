/*
 * Holds a transfer template between its form and the code behind it: the ends of the route, its
 * waypoint stops, and an optional kit or bundle template, with name fields carried beside their
 * ids. Display attributes set the form labels, and model validation rejects a blank Name or one
 * longer than 100 characters.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>The transfer template form: a named route (source, stops, destination) with an optional kit or bundle template.</summary>
public class TransferTemplateViewModel
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = "";

    public string? Description { get; set; }

    [Display(Name = "Source Location")]
    public int? SourceLocationId { get; set; }

    [Display(Name = "Destination Location")]
    public int? DestinationLocationId { get; set; }

    [Display(Name = "Kit")]
    public int? KitId { get; set; }
    public string? KitName { get; set; }

    [Display(Name = "Bundle Template")]
    public int? BundleTemplateId { get; set; }
    public string? BundleTemplateName { get; set; }

    /// <summary>
    /// A new template starts as a bundle template.
    /// </summary>
    [Display(Name = "Template Type")]
    public TransferTemplateType TemplateType { get; set; } = TransferTemplateType.Bundle;

    /// <summary>JSON object of item filters, stored as is.</summary>
    public string? ItemFilters { get; set; }

    /// <summary>
    /// Kept apart from Waypoints: the list starts empty whatever this flag holds, so code reading
    /// one cannot rely on the other.
    /// </summary>
    [Display(Name = "Use Waypoints")]
    public bool HasWaypoints { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public List<TransferTemplateWaypointViewModel> Waypoints { get; set; } = new();
}

public class TransferTemplateWaypointViewModel
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public string? LocationName { get; set; }
    public int WaypointOrder { get; set; }
    public int? EstimatedTimeMinutes { get; set; }
    public string? Notes { get; set; }
}
