using Flex.Models;
using Flex.Modules;

namespace Flex.Services.Billing;

/// <summary>Generic seam for external billing providers (Autumn, Stripe, Paddle, …).</summary>
public interface IModuleBillingProvider
{
    /// <summary>
    /// Key that identifies which external billing provider handles an activation.
    /// </summary>
    string ProviderKey { get; }

    /// <summary>
    /// Activation takes the organization and module, while deactivation takes the existing
    /// activation record.
    /// </summary>
    Task<ModuleBillingResult> ActivateAsync(Organization organization, FlexModule module,
        string requestedBy, CancellationToken ct = default);

    Task<ModuleBillingResult> DeactivateAsync(OrganizationModule activation,
        string requestedBy, CancellationToken ct = default);
}
