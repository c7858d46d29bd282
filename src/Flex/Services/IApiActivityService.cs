using Flex.ViewModels.Settings;

namespace Flex.Services;

public interface IApiActivityService
{
    /// <summary>
    /// Activity is read per organization and paged according to the query.
    /// </summary>
    Task<ApiActivityPage> ListAsync(int organizationId, ApiActivityQuery query, CancellationToken ct = default);

    // Distinct keys (revoked included) for the key filter dropdown.
    Task<IReadOnlyList<ApiActivityKeyOption>> ListKeysAsync(int organizationId, CancellationToken ct = default);
}
