using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// The organization admin client of the demo sandbox (<c>Hosting:Sandbox</c>): the sandbox has no sync server,
/// so the admin calls are answered here and the callers keep their local halves (the user rows on this host).
/// Writes are accepted, lists are empty, and Google Local Services is never configured. Nothing leaves the host.
/// </summary>
public sealed class SandboxOrgAdminApiClient : IOrgAdminApiClient
{
    private readonly ILogger<SandboxOrgAdminApiClient> _logger;

    public SandboxOrgAdminApiClient(ILogger<SandboxOrgAdminApiClient> logger)
    {
        _logger = logger;
    }

    public Task<OrgAdminApiResponse> SendAsync(HttpMethod method, string path, string adminEmail, object? body = null, CancellationToken ct = default)
    {
        var route = path.Split('?')[0].Trim('/');
        _logger.LogInformation("SANDBOX: admin call {Method} {Route} by {Admin} answered locally", method, route, adminEmail);

        if (route.StartsWith("org/lsa/", StringComparison.Ordinal))
            return Task.FromResult(route == "org/lsa/status"
                ? Ok(new { configured = false, connected = false })
                : new OrgAdminApiResponse(OrgAdminApiStatus.Rejected, 400, "lsa_not_configured",
                    JsonSerializer.Serialize(new { success = false, error = "lsa_not_configured" }), "lsa_not_configured"));

        if (method == HttpMethod.Get)
            return Task.FromResult(Ok(new { success = true, users = Array.Empty<object>(), requests = Array.Empty<object>() }));

        return Task.FromResult(route == "org/create-user"
            ? Ok(new { success = true, userSyncId = Guid.NewGuid() })
            : Ok(new { success = true }));
    }

    private static OrgAdminApiResponse Ok(object answer) =>
        new(OrgAdminApiStatus.Ok, 200, null, JsonSerializer.Serialize(answer));
}
