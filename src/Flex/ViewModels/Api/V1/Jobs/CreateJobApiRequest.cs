/*
 * Request body for creating a job through the API, with material, labor and custom charge lines as
 * nested lists, checked by DataAnnotations attributes during model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Jobs;

public sealed class CreateJobApiRequest
{
    /// <summary>
    /// Required alone cannot catch a missing int, which binds as 0; the Range starting at 1 is what
    /// rejects it.
    /// </summary>
    [Required, Range(1, int.MaxValue)]
    public int CustomerId { get; set; }
    public int? CustomerAddressId { get; set; }
    [StringLength(100)]
    public string JobType { get; set; } = "Installation";
    [StringLength(50)]
    public string? JobNumber { get; set; }
    [StringLength(500)]
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public bool IsDraft { get; set; }
    public int? StatusId { get; set; }
    [StringLength(100)]
    public string? StatusKey { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public int? EstimateChecklistTemplateId { get; set; }
    /// <summary>
    /// The three line lists start empty, so a body that omits them yields empty lists, not null.
    /// </summary>
    public List<CreateJobItemApiRequest> Items { get; set; } = new();
    public List<CreateJobLaborApiRequest> LaborItems { get; set; } = new();
    public List<CreateJobCustomChargeApiRequest> CustomCharges { get; set; } = new();
}
