/*
 * Full view of a job returned by the API, extending the summary shape with notes, site address, a
 * price breakdown and its line, assignee and update lists.
 */
namespace Flex.ViewModels.Api.V1.Jobs;

public class JobDetailDto : JobSummaryDto
{
    public string? Notes { get; set; }
    public JobSiteAddressDto? SiteAddress { get; set; }
    public decimal MaterialPrice { get; set; }
    public decimal LaborPrice { get; set; }
    public decimal CustomChargesTotal { get; set; }
    /// <summary>
    /// Percent and amount discounts are both nullable and stored side by side, and nothing here
    /// computes one from the other.
    /// </summary>
    public decimal? DiscountPercent { get; set; }
    public decimal? DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal? DownPaymentAmount { get; set; }
    /// <summary>
    /// The lists start empty, so an unfilled one serializes as an empty array rather than null.
    /// </summary>
    public List<JobAssigneeDto> Assignees { get; set; } = new();
    public List<JobMaterialLineDto> Items { get; set; } = new();
    public List<JobLaborLineDto> LaborItems { get; set; } = new();
    public List<JobNoteDto> Updates { get; set; } = new();
}
