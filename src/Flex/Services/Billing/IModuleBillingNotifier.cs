namespace Flex.Services.Billing;

/// <summary>
/// Tells billing that a paid module was switched on or off for an organization, and answers
/// whether billing recorded it and the date the module is paid through.
/// </summary>
public interface IModuleBillingNotifier
{
    Task<ModuleBillingNotice> ModuleChangedAsync(int organizationId, string moduleKey, bool active, string? userName, CancellationToken ct);
}
