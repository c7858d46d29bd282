using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the role/user administration surface — the sync-client
/// accessor/session store, the org-admin + two-factor server clients, and the
/// role/user/admin-removal services — registerable by any composition root.
/// </summary>
public static class FlexUserAdminServiceExtensions
{
    /// <summary>
    /// Registers the user administration services — the sync-client accessor and user-session
    /// store, the org-admin and two-factor server clients, the role/user/admin-removal services
    /// and the tenant metrics service — all scoped, unless already registered.
    /// </summary>
    public static IServiceCollection AddFlexUserAdminServices(this IServiceCollection services)
    {
        // The accessor and session store are scoped, so each scope gets its own instances rather
        // than sharing one across the application.
        services.TryAddScoped<ISyncApiClientAccessor, SyncApiClientAccessor>();
        services.TryAddScoped<ISyncUserSessionStore, SyncUserSessionStore>();

        // The server clients are scoped like everything else here. Each interface can be
        // overridden independently by registering it before this call.
        services.TryAddScoped<IOrgAdminApiClient, OrgAdminApiClient>();
        services.TryAddScoped<ITwoFactorServerClient, TwoFactorServerClient>();

        services.TryAddScoped<IRoleAdministrationService, RoleAdministrationService>();
        services.TryAddScoped<IUserAdministrationService, UserAdministrationService>();
        services.TryAddScoped<IAdminRemovalService, AdminRemovalService>();

        services.TryAddScoped<ITenantMetricsService, TenantMetricsService>();

        return services;
    }
}
