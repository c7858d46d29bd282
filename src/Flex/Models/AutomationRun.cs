namespace Flex.Models;

/// <summary>
/// One firing of an automation rule: the event that triggered it and how its action ended.
/// </summary>
public class AutomationRun
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    public int RuleId { get; set; }

    public string TriggerEvent { get; set; } = string.Empty;
    public long? TriggerEntityId { get; set; }
    public string? TriggerPayloadJson { get; set; }

    public AutomationRunStatus Status { get; set; } = AutomationRunStatus.Pending;
    public string? ResultMessage { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
}
