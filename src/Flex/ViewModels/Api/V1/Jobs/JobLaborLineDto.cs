/*
 * One labor line of a job detail, with its int id and Guid sync id, hours, rate, total and status.
 */
namespace Flex.ViewModels.Api.V1.Jobs;

public class JobLaborLineDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Description { get; set; } = "";
    public decimal EstimatedHours { get; set; }
    public decimal ActualHours { get; set; }
    public decimal CustomerRate { get; set; }
    /// <summary>
    /// CustomerTotal is stored as given, and this class does not multiply hours by rate.
    /// </summary>
    public decimal CustomerTotal { get; set; }
    public string Status { get; set; } = "";
    public string? TechnicianId { get; set; }
}
