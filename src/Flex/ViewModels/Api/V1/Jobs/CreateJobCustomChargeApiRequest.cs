/*
 * Validated body for one custom charge line on a new job: a required name of up to 200 characters,
 * and a price and cost that cannot be negative.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

public sealed class CreateJobCustomChargeApiRequest
{
    [Required, StringLength(200)]
    public string Name { get; set; } = string.Empty;
    [StringLength(500)]
    public string? Description { get; set; }
    [Range(0d, double.MaxValue)]
    public decimal Price { get; set; }
    [Range(0d, double.MaxValue)]
    public decimal Cost { get; set; }
}
