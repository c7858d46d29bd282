/*
 * Simulates module billing without charging anything. Activation always succeeds with Active
 * status, a generated reference and, only for modules with a positive monthly price, a
 * next-billing date one month out. Deactivation always succeeds as Inactive and keeps the existing
 * reference. ModuleBillingResult carries each outcome.
 */
using Flex.Models;
using Flex.Modules;

namespace Flex.Services.Billing;

public sealed record ModuleBillingResult(
    bool Succeeded,
    ModuleActivationStatus Status,
    string? BillingReference,
    DateTime? NextBillingUtc,
    string? Error = null);

public class SandboxModuleBillingProvider : IModuleBillingProvider
{
    public string ProviderKey => "sandbox";

    public Task<ModuleBillingResult> ActivateAsync(Organization organization, FlexModule module, string requestedBy, CancellationToken ct = default)
    {
        DateTime? nextBilling = module.MonthlyPrice > 0 ? DateTime.UtcNow.AddMonths(1) : null;
        // The reference combines the organization id, module key and UTC time to the second, so
        // two activations of one module within the same second share a reference.
        var reference = $"sandbox-{organization.Id}-{module.Key}-{DateTime.UtcNow:yyyyMMddHHmmss}";
        return Task.FromResult(new ModuleBillingResult(true, ModuleActivationStatus.Active, reference, nextBilling));
    }

    public Task<ModuleBillingResult> DeactivateAsync(OrganizationModule activation, string requestedBy, CancellationToken ct = default)
        => Task.FromResult(new ModuleBillingResult(true, ModuleActivationStatus.Inactive, activation.BillingReference, null));
}
