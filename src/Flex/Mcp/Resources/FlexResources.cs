/*
 * Exposes two read-only MCP resources scoped to the calling organization: a JSON list of every
 * catalog module with its active flag, and a JSON summary of one job addressed by id in its URI.
 * Both pass through the shared JsonContents helper, which uses web-default JSON options, so
 * property names come out camelCase. The job resource checks the caller's permission before it
 * queries the database.
 */
using System.ComponentModel;
using System.Text.Json;
using Flex.Data;
using Flex.Mcp.Tools;
using Flex.Models;
using Flex.Modules;
using Flex.Services;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.EntityFrameworkCore;

namespace Flex.Mcp.Resources;

/// <summary>Read-only document-style context the agent can fetch by URI instead of round-tripping through tools.</summary>
[McpServerResourceType]
public sealed class FlexResources(ApplicationDbContext db, IMcpCallerContext caller, IModuleService modules)
{
    private const string JsonMimeType = "application/json";

    public const string OrgModulesUri = "flex://org/modules";
    public const string JobUriPrefix = "flex://job/";

    [McpServerResource(UriTemplate = OrgModulesUri, Name = "org_modules", MimeType = JsonMimeType), Description("The calling organization's active modules (capability discovery). JSON array of { key, name, active }.")]
    public async Task<TextResourceContents> OrgModules(CancellationToken ct)
    {
        var active = await modules.GetActiveModuleKeysAsync(caller.OrganizationId, ct);
        // Every catalog module is listed, and keys active but absent from the catalog are dropped;
        // e.g. catalog {a, b} with active {b} gives [a false, b true].
        var list = ModuleCatalog.Modules.Select(m => new McpModuleInfo(m.Key, m.Name, active.Contains(m.Key))).ToList();
        return JsonContents(OrgModulesUri, list);
    }

    [McpServerResource(UriTemplate = JobUriPrefix + "{id}", Name = "job_summary", MimeType = JsonMimeType), Description("A summary of one job in the calling organization (same shape as the get_job tool). Requires the ViewJobs permission.")]
    public async Task<TextResourceContents> Job([Description("Job id.")] int id, CancellationToken ct)
    {
        // Runs before the query, so a caller without the permission never reaches the database.
        caller.RequirePermission("ViewJobs");
        int orgId = caller.OrganizationId;
        // Matching on both id and organization makes another organization's job indistinguishable
        // from a missing one.
        var j = await db.Jobs.AsNoTracking().Include(x => x.Customer).Include(x => x.JobStatusDefinition).FirstOrDefaultAsync(x => x.Id == id && x.OrganizationId == orgId, ct);
        if (j == null) throw new McpException("The requested job does not exist.");
        return JsonContents(JobUriPrefix + id, McpMappers.JobSummary(j));
    }

    internal static TextResourceContents JsonContents<T>(string uri, T value) =>
        new TextResourceContents
        {
            Uri = uri,
            MimeType = JsonMimeType,
            Text = JsonSerializer.Serialize(value, Json),
        };

    /// <summary>
    /// One static options instance is shared by all serializations.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
