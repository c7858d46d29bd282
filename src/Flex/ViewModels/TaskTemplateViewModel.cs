/*
 * Carries a labor task template between its create/edit form and the code behind it, and each
 * attached labor rate has its own worker count and lead flag. Model validation reads the
 * attributes, so a missing Name or text past the stated lengths fails.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

/// <summary>The create/edit form of a labor task template, with the labor rates it uses.</summary>
public class TaskTemplateViewModel
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    [StringLength(100)]
    public string? Category { get; set; }

    public decimal? EstimatedHoursMin { get; set; }
    public decimal? EstimatedHoursMax { get; set; }
    public string? Instructions { get; set; }
    public string? SafetyNotes { get; set; }
    public int? DefaultLaborRateId { get; set; }
    public bool IsActive { get; set; } = true;
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public List<TaskTemplateLaborRateViewModel>? LaborRates { get; set; } = new();
}

public class TaskTemplateLaborRateViewModel
{
    public int Id { get; set; }
    public int LaborRateId { get; set; }
    /// <summary>
    /// A rate line added without a count stands for one worker.
    /// </summary>
    public int WorkerCount { get; set; } = 1;
    public bool IsLead { get; set; }
    public string? Notes { get; set; }
}
