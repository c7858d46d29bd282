using Flex.Mcp;
using Flex.Mcp.Resources;
using Flex.Mcp.Tools;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ModelContextProtocol.Server;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers Flex's reusable MCP surface — the feature modules' tools and resources — into the
/// service collection. The embedding host owns the transport, the MCP server and its authentication;
/// this type contributes only the modules' own types and the caller context behind them.
/// </summary>
public static class FlexMcpServiceCollectionExtensions
{
    /// <summary>
    /// Registers Flex's reusable, host-agnostic MCP surface: the feature modules' tool and resource
    /// classes, and the IMcpCallerContext resolution behind them. Every registration is a TryAdd, so
    /// a host's own registration wins.
    /// </summary>
    public static IServiceCollection AddFlexMcp(this IServiceCollection services)
    {
        // HttpMcpCallerContext reads the caller from the current HTTP request's user and resolves the
        // key's creator through the host's UserManager<ApplicationUser>: the embedding host supplies identity.
        services.TryAddScoped<IMcpCallerContext, HttpMcpCallerContext>();

        // The tool classes.
        services.TryAddScoped<JobTools>();
        // Each tool class is scoped, so within one request it shares the scoped IMcpCallerContext
        // instance and its cached key-creator lookup.
        services.TryAddScoped<JobPhotoTools>();
        services.TryAddScoped<CustomerTools>();
        services.TryAddScoped<ScheduleTools>();
        services.TryAddScoped<ScheduleGroupTools>();
        services.TryAddScoped<JobProgressTagTools>();
        services.TryAddScoped<ItemTools>();
        services.TryAddScoped<ItemLifecycleTools>();
        services.TryAddScoped<ItemPropertyTools>();
        services.TryAddScoped<ItemUnitTools>();
        services.TryAddScoped<CategoryTools>();
        services.TryAddScoped<ReorderTools>();
        services.TryAddScoped<LocationTools>();
        services.TryAddScoped<LaborRateTools>();
        services.TryAddScoped<InvoiceTools>();
        services.TryAddScoped<TransferTools>();
        services.TryAddScoped<PurchaseOrderTools>();
        services.TryAddScoped<PurchaseOrderWriteTools>();
        services.TryAddScoped<SalesOrderTools>();
        services.TryAddScoped<SalesOrderFulfillmentTools>();
        services.TryAddScoped<SalesOrderEditTools>();
        services.TryAddScoped<CapabilityTools>();
        services.TryAddScoped<ActivityTools>();
        services.TryAddScoped<UserAdminTools>();
        // A type the host registered first keeps its own registration and lifetime. TryAddScoped
        // adds nothing for it and does not throw.
        services.TryAddScoped<AdminRemovalTools>();

        // Register custom resources
        services.TryAddScoped<FlexResources>();
        // Returning the same collection lets the host chain further registrations after this call.
        return services;
    }
}
