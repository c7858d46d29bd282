/*
 * Validated body for one labor line on a new job. The task template and labor rate ids are
 * optional, while a description is required.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

public sealed class CreateJobLaborApiRequest
{
    public int? TaskTemplateId { get; set; }
    public int? LaborRateId { get; set; }
    [Required, StringLength(200)]
    public string Description { get; set; } = string.Empty;
    [Range(0d, double.MaxValue)]
    public decimal EstimatedHours { get; set; }
    [Range(0d, double.MaxValue)]
    public decimal CustomerRate { get; set; }
    [Range(0d, double.MaxValue)]
    public decimal EmployeeCost { get; set; }
    /// <summary>
    /// OverheadFactor starts at 1 when omitted. The range accepts 0 and any positive value and
    /// rejects negatives.
    /// </summary>
    [Range(0d, double.MaxValue)]
    public decimal OverheadFactor { get; set; } = 1m;
    [StringLength(500)]
    public string? Notes { get; set; }
}
