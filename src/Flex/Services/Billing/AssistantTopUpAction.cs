namespace Flex.Services.Billing;

/// <summary>
/// What happens when a tenant's assistant budget is exhausted.
/// </summary>
public enum AssistantTopUpAction
{
    /// <summary>Auto top-up is off: the assistant stops until the next period.</summary>
    HardStop,

    /// <summary>The budget is topped up and charged without asking.</summary>
    AutoCharge,

    /// <summary>A top-up waits for an administrator's approval.</summary>
    RequestApproval
}
