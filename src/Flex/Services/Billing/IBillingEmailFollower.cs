namespace Flex.Services.Billing;

/// <summary>
/// Follows a change of an organisation's billing email through to the assistant sync API.
/// </summary>
public interface IBillingEmailFollower
{
    /// <summary>
    /// Takes both the old and the new address, in that order.
    /// </summary>
    Task<bool> EmailChangedAsync(int organizationId, string oldEmail, string newEmail, CancellationToken ct = default);
}
