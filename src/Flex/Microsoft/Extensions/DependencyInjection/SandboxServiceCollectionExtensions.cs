/*
 * Binds the "Sandbox" section and registers the org sync service; when Hosting:Sandbox is true it
 * also adds the nightly reset service and swaps in the sandbox org admin client.
 */
using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class SandboxServiceCollectionExtensions
{
    public static IServiceCollection AddFlexSandboxServices(
        this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<SandboxOptions>(configuration.GetSection("Sandbox"));
        services.AddScoped<ISandboxOrgSyncService, SandboxOrgSyncService>();
        if (configuration.GetValue<bool>("Hosting:Sandbox"))
        {
            services.AddHostedService<SandboxNightlyResetService>();
            // Earlier IOrgAdminApiClient registrations are removed first, so the sandbox client is
            // the only one resolved.
            services.RemoveAll<IOrgAdminApiClient>();
            services.AddScoped<IOrgAdminApiClient, SandboxOrgAdminApiClient>();
        }
        return services;
    }
}
