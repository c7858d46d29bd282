/*
 * Holds the form input for adding an update to a job, checked by its data annotations.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>
/// View model for adding updates to a job.
/// </summary>
public class AddJobUpdateViewModel
{
    [Required]
    public int JobId { get; set; }

    [Required]
    [Display(Name = "Update Type")]
    public JobUpdateType UpdateType { get; set; }

    /// <summary>
    /// Capped at 2000 characters, so longer input fails model validation.
    /// </summary>
    [Required]
    [Display(Name = "Description")]
    [StringLength(2000)]
    public string Description { get; set; } = null!;

    [Display(Name = "Internal Note")]
    public bool IsInternal { get; set; } = false;
}
