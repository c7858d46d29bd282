/*
 * Form model for one job status definition. It holds name, description, display order, and flags
 * that tie the status to a built-in JobStatus and to completion, scheduling and invoicing rules.
 * It also carries a display color, the ids of statuses it may move to, and the statuses offered as
 * choices.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

public class JobStatusDefinitionViewModel
{
    public int Id { get; set; }

    [Required]
    [StringLength(50)]
    [Display(Name = "Status Name")]
    public string Name { get; set; } = null!;

    [StringLength(200)]
    [Display(Name = "Description")]
    public string? Description { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; }

    [Display(Name = "Is System Status")]
    public bool IsSystemStatus { get; set; }

    /// <summary>
    /// Nullable, so a status need not map to any built-in JobStatus value.
    /// </summary>
    [Display(Name = "System Status Type")]
    public JobStatus? SystemStatusType { get; set; }

    [Display(Name = "Requires Completion Fields")]
    public bool RequiresCompletionFields { get; set; }

    [Display(Name = "Requires Schedule Date")]
    public bool RequiresScheduleDate { get; set; }

    [Display(Name = "Allows Invoicing")]
    public bool AllowsInvoicing { get; set; }

    [Display(Name = "Counts as Completed")]
    public bool CountsAsCompleted { get; set; }

    public int OrganizationId { get; set; }

    [Display(Name = "Color")]
    [StringLength(7)]
    [RegularExpression(@"^#([A-Fa-f0-9]{6})$", ErrorMessage = "Please enter a valid hex color code (e.g., #FF5733)")]
    public string ColorHex { get; set; } = "#6c757d";

    /// <summary>
    /// Holds ids of target statuses chosen from AvailableStatuses; it starts empty, meaning no
    /// transitions are selected.
    /// </summary>
    [Display(Name = "Can Transition To")]
    public List<int> AllowedTransitions { get; set; } = new();

    // Available statuses for dropdowns and transitions
    public List<JobStatusDefinition> AvailableStatuses { get; set; } = new();

    // Display "Counts as Active" checkbox for inactive tracking statuses
    // This checkbox controls whether locations/jobs in this status count as "active"
    // vs "inactive" in the Home dashboard counts
    [Display(Name = "Counts as Active")]
    public bool CountsAsActive { get; set; } = true;
}
