// The start of the program: wires the web app, the core and the MCP tools into one
// ASP.NET Core host on PostgreSQL, then runs the first-start setup (FirstStart.cs) before serving.
using System.Reflection;
using Flex;
using Flex.Api;
using Flex.Api.Authentication;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Middleware;
using Flex.Models;
using Flex.Services;
using Flex.Services.Assistant;
using Flex.Services.Automations;
using Flex.Services.Payments;
using Flex.Services.ScheduledExport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Host.UseSerilog((context, logging) => logging
    .ReadFrom.Configuration(context.Configuration)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(context.HostingEnvironment.ContentRootPath, "Logs", "flex-.log"), rollingInterval: RollingInterval.Day));

SyncEndpoint.Initialize(configuration, builder.Environment.ContentRootPath);
ApplicationDbContext.TenantScopingEnabled = true;
ApplicationDbContext.DirectWriterMode = configuration.GetValue<bool>("Database:DirectWriter");

var services = builder.Services;
services.AddSingleton(TimeProvider.System);
services.AddHttpContextAccessor();
services.AddHttpClient();
services.AddHttpClient("SyncApi");
services.AddDistributedMemoryCache();
services.AddSession();
services.AddDataProtection();

// Database: one PostgreSQL database; the webhook interceptor watches every save.
var automationSandbox = new AutomationSandboxOptions();
services.AddSingleton(automationSandbox);
services.AddDbContext<ApplicationDbContext>((provider, options) => options
    .UseNpgsql(configuration.GetConnectionString("RemoteConnection"))
    .AddInterceptors(
        new WebhookChangeInterceptor(provider.GetRequiredService<ILoggerFactory>(), automationSandbox),
        new InvoiceLedgerInterceptor(provider.GetRequiredService<ILogger<InvoiceLedgerInterceptor>>())));
services.AddScoped<ITenantContext, HttpTenantContext>();

// Identity: local users and roles, the organization claim, the password rule, replay-protected authenticator codes.
services.AddIdentity<ApplicationUser, IdentityRole>(options =>
    {
        PasswordPolicy.Apply(options.Password);
        options.Tokens.AuthenticatorTokenProvider = ReplayProtectedAuthenticatorTokenProvider.ReplayProvider;
    })
    .AddEntityFrameworkStores<ApplicationDbContext>()
    .AddDefaultTokenProviders()
    .AddClaimsPrincipalFactory<CustomClaimsPrincipalFactory>()
    .AddTokenProvider<ReplayProtectedAuthenticatorTokenProvider>(ReplayProtectedAuthenticatorTokenProvider.ReplayProvider);
services.ConfigureApplicationCookie(options =>
{
    options.LoginPath = "/Account/Login";
    options.LogoutPath = "/Account/Logout";
    options.AccessDeniedPath = "/Account/AccessDenied";
    // API and MCP callers get status codes, not the login page.
    options.Events.OnRedirectToLogin = context => ApiAwareRedirect(context, StatusCodes.Status401Unauthorized);
    options.Events.OnRedirectToAccessDenied = context => ApiAwareRedirect(context, StatusCodes.Status403Forbidden);
});

// The three authentication schemes beside the cookie: API keys, platform-admin keys, app devices.
services.AddAuthentication()
    .AddApiKey()
    .AddPlatformAdminApiKey()
    .AddAppDevice(configuration.GetValue<bool>("Api:AppDevice:Enabled"));
services.AddAuthorization(options => options.AddFlexPermissionPolicies());
services.AddScoped<IAuthorizationHandler, CustomRoleHandler>();
services.AddSingleton<IAuthorizationHandler, ApiKeyPermissionHandler>();
services.AddScoped<IOrgTwoFactorPolicy, OrgTwoFactorPolicy>();

services.AddControllersWithViews(options => options.AddCsvListFormat());
services.AddFlexApiDocs();
services.AddFlexApiRateLimiting(configuration);

// The code's own registrations.
services.AddFlexApiServices();
services.AddScoped<ApiActor>();
services.AddSingleton<IModuleCache, ModuleCache>();
services.AddFlexSettingsServices();
services.AddFlexWebhookServices();
services.AddFlexItemServices();
services.AddFlexInvoiceServices();
services.AddFlexAutomationServices();
services.AddHostedService<OutstandingStatusBackgroundService>();
services.AddHostedService<InvoiceLedgerCheckService>();
services.AddFlexPurchasingServices();
services.AddScoped<Flex.Mcp.Tools.PurchaseOrderTools>();
services.AddFlexCustomerServices();
services.AddFlexLeadServices();
services.AddFlexSalesOrderServices();
services.AddFlexJobsServices();
services.AddScoped<JobDetailsViewModelBuilder>();
// The in-app assistant: with an API key, the Anthropic provider and the sync server's wallet; else the
// code's own sandbox pair. Conversations and drafted changes are held in memory; every tool is registered.
var assistantOptions = configuration.GetSection("Assistant").Get<AssistantOptions>() ?? new AssistantOptions();
services.AddSingleton(assistantOptions);
if (assistantOptions.IsConfigured)
{
    services.AddHttpClient<IAssistantProvider, ClaudeAssistantProvider>();
    services.AddScoped<IAssistantBalanceClient, SyncApiAssistantBalanceClient>();
}
else
{
    services.AddSingleton<IAssistantProvider, SandboxAssistantProvider>();
    services.AddSingleton<IAssistantBalanceClient, SandboxAssistantBalanceClient>();
}
services.AddSingleton<IAssistantConversationStore, InMemoryAssistantConversationStore>();
services.AddSingleton<IAssistantPendingActionStore, InMemoryAssistantPendingActionStore>();
foreach (var tool in typeof(Program).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false } && typeof(IAssistantTool).IsAssignableFrom(t)))
    services.AddScoped(typeof(IAssistantTool), tool);
services.AddScoped<AssistantConversationService>();
services.AddScoped<AssistantChatService>();
// User administration and the sync server's organization admin client; the sandbox host swaps in its local one.
services.AddFlexUserAdminServices();
services.AddFlexSandboxServices(configuration);
// The MCP tool and resource classes and the caller context (the server itself is added below).
services.AddFlexMcp();
services.AddSingleton<HelpRenderer>();
services.AddHostedService<AdminRemovalBackgroundService>();
services.AddFlexDataExportServices(configuration["ScheduledExport:StoragePath"]);
services.AddSingleton(configuration.GetSection("ScheduledExport").Get<ScheduledExportOptions>() ?? new ScheduledExportOptions());
services.AddScoped<IExportDestinationSender, EmailLinkExportSender>();
services.AddScoped<IExportDestinationSender, S3ExportSender>();
services.AddScoped<IExportDestinationSender, SftpExportSender>();
services.AddMcpServer()
    .WithHttpTransport()
    .WithToolsFromAssembly()
    .WithResourcesFromAssembly()
    .WithPromptsFromAssembly();

// Background work: webhook deliveries, queued automations, log retention, scheduled exports.
services.AddHostedService<WebhookDeliveryService>();
services.AddHostedService<ScheduledExportBackgroundService>();
services.AddHostedService<Flex.Services.BackgroundJobs.AutomationProcessor>();
services.AddHostedService<ApiRequestLogRetentionService>();
// Background work that goes through the sync server: periodic sync, offline tokens, deferred photo uploads,
// direct-write notifications (each stands down unless its mode is on).
services.AddHostedService<SyncHostedService>();
services.AddHostedService<OfflineTokenRefreshService>();
services.AddHostedService<PendingAttachmentUploadService>();
services.AddHostedService<DirectWriteNotifier>();

// Every other interface the code resolves, with its one implementation.
AddSingleImplementations(services, typeof(Program).Assembly);

var app = builder.Build();

await FirstStart.RunAsync(app.Services, configuration);

app.UseWhen(IsApiRequest, api => api.UseFlexApiErrorHandling());
app.UseWhen(context => !IsApiRequest(context), web =>
{
    web.UseExceptionHandler("/Error");
    web.UseStatusCodePagesWithReExecute("/Error/{0}");
});
app.UseSecurityHeaders();
app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseAuthentication();
app.UseApiKeyPrincipal();
app.UseMiddleware<ApiRequestLogMiddleware>();
app.UseAppDevicePrincipal();
app.UseTwoFactorEnrollmentGate();
app.UseBillingStatusGate();
app.UseRateLimiter();
app.UseFlexApiRateLimitHeaders();
app.UseAuthorization();

app.MapFlexHealth(BuildInfo.FromAssembly(typeof(Program).Assembly));
app.UseFlexApiDocs();
app.MapMcp("/mcp").RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = ApiKeyAuthenticationDefaults.Scheme });
app.MapControllers();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

app.Run();

static bool IsApiRequest(HttpContext context) =>
    context.Request.Path.StartsWithSegments("/api") || context.Request.Path.StartsWithSegments("/mcp");

static Task ApiAwareRedirect(Microsoft.AspNetCore.Authentication.RedirectContext<Microsoft.AspNetCore.Authentication.Cookies.CookieAuthenticationOptions> context, int status)
{
    if (IsApiRequest(context.HttpContext))
        context.Response.StatusCode = status;
    else
        context.Response.Redirect(context.RedirectUri);
    return Task.CompletedTask;
}

// Registers (scoped) each Flex interface that nothing registered yet and that exactly one concrete Flex class implements.
static void AddSingleImplementations(IServiceCollection services, Assembly assembly)
{
    var types = assembly.GetTypes().Where(t => t.Namespace?.StartsWith("Flex") == true).ToList();
    var registered = services.Select(d => d.ServiceType).ToHashSet();
    foreach (var contract in types.Where(t => t.IsInterface && !t.IsGenericTypeDefinition && !registered.Contains(t)))
    {
        var implementations = types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && contract.IsAssignableFrom(t)).ToList();
        if (implementations.Count == 1)
            services.AddScoped(contract, implementations[0]);
    }
}

public partial class Program { }
