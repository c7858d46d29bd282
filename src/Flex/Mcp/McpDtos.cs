/*
 * Positional records holding a job's full details and the outcome of an operation on a job.
 */
namespace Flex.Mcp;

/// <summary>
/// Price fields are stored values; no total is computed here.
/// </summary>
public sealed record McpJobDetail(
    int Id,
    string JobNumber,
    string JobType,
    string Status,
    string StatusName,
    string PaymentStatus,
    int CustomerId,
    string CustomerName,
    string? Description,
    string? Notes,
    McpJobSiteAddress SiteAddress,
    DateTime? ScheduledDate,
    int? ScheduledDurationMinutes,
    DateTime? StartDate,
    DateTime? CompletedDate,
    decimal MaterialPrice,
    decimal LaborPrice,
    decimal CustomChargesTotal,
    decimal TotalPrice,
    IReadOnlyList<McpJobAssignee> Assignees,
    IReadOnlyList<McpJobMaterialLine> Items,
    IReadOnlyList<McpJobLaborLine> LaborItems,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// Warning defaults to null, so callers may pass only the job id and message.
/// </summary>
public sealed record McpJobOperationResult(
    int JobId,
    string Message,
    string? Warning = null);
