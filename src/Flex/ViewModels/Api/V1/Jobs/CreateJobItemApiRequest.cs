/*
 * Validated body for one material line on a new job, naming an item template by a positive id.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

public sealed class CreateJobItemApiRequest
{
    [Range(1, int.MaxValue)]
    public int ItemTemplateId { get; set; }
    /// <summary>
    /// An omitted Quantity stays 1, and the range rejects 0 and negatives.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int Quantity { get; set; } = 1;
    [Range(0d, double.MaxValue)]
    public decimal UnitCost { get; set; }
    [Range(0d, double.MaxValue)]
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// The discount must lie between 0 and 100 inclusive.
    /// </summary>
    [Range(0, 100)] public decimal DiscountPercent { get; set; }
    [StringLength(500)]
    public string? Notes { get; set; }
}
