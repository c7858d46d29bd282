namespace Flex.Models;

/// <summary>
/// The outcome of <see cref="AdminRemovalRules.Decide"/>: None with no message when the verb may
/// proceed, otherwise the refusal and the message to show.
/// </summary>
public sealed record AdminRemovalDecision(AdminRemovalRefusal Refusal, string? Message)
{
    public static readonly AdminRemovalDecision Allow = new(AdminRemovalRefusal.None, null);

    public bool IsAllowed => Refusal == AdminRemovalRefusal.None;
}
