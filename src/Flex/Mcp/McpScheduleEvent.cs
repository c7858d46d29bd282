/*
 * Immutable record holding one scheduled job event, with Start and End kept as strings and End
 * optional.
 */
namespace Flex.Mcp;

public sealed record McpScheduleEvent(
    int Id,
    string Title,
    string Start,
    string? End,
    string? Url,
    string JobNumber,
    string CustomerName,
    string JobType,
    string Status,
    decimal TotalPrice,
    int DurationMinutes,
    IReadOnlyList<int> GroupIds,
    IReadOnlyList<string> AssigneeNames);
