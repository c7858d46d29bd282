/*
 * Contract to fetch one organization's billing snapshot asynchronously or evict it.
 */
namespace Flex.Services.Billing;

public interface IOrgBillingStatusService
{
    Task<OrgBillingSnapshot> GetAsync(int organizationId, CancellationToken ct = default);
    void Evict(int organizationId);
}
