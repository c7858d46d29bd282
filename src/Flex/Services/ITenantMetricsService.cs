namespace Flex.Services;

/// <summary>
/// Cross-tenant snapshot of billing status and usage. See <see cref="TenantMetricsService"/>.
/// </summary>
public interface ITenantMetricsService
{
    Task<TenantMetricsResult> GetAsync(int windowDays = 30, CancellationToken ct = default);
}
