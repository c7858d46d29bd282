/*
 * Two immutable records carry job data: a full snapshot of one job, covering status, schedule,
 * prices and line lists, and a short reply after an operation on a job.
 */
namespace Flex.Mcp;

/// <summary>
/// The last three parameters default to null, so callers may omit them, and the record itself does
/// not tie TotalPrice to the other price fields.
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
    IReadOnlyList<McpJobCharge> CustomCharges,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string? Warning = null,
    McpJobProgressTag? ProgressTag = null,
    IReadOnlyList<string>? Tags = null);

/// <summary>
/// Warning has no default here, so every caller must pass it, even as null.
/// </summary>
public sealed record McpJobOperationResult(int JobId, string Message, string? Warning);
