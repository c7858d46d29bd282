/*
 * Serves two read-only MCP resources scoped to the calling key's organization: the module list and
 * a single job summary. Both take the organization id from the injected caller context rather than
 * from request input. The module list merges the full static catalog with the organization's
 * active keys. The job resource checks the permission first, then queries, then maps the entity
 * through the shared mapper.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Modules;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Resources
{
    /// <summary>URI-addressable resources: the org's module list and a job summary.</summary>
    [McpServerResourceType]
    public sealed class FlexResources
    {
        private readonly ApplicationDbContext _db;
        private readonly IMcpCallerContext _caller;
        private readonly IModuleService _modules;

        public FlexResources(ApplicationDbContext db, IMcpCallerContext caller, IModuleService modules)
        {
            _db = db;
            _caller = caller;
            _modules = modules;
        }

        [McpServerResource(UriTemplate = "flex://org/modules", Name = "org_modules", MimeType = "application/json")]
        [Description("The calling organization's active modules (capability discovery).")]
        public async Task<IReadOnlyList<McpModuleInfo>> OrgModules(CancellationToken ct)
        {
            var active = await _modules.GetActiveModuleKeysAsync(_caller.OrganizationId, ct);
            // Every catalog module is returned whether active or not, with the flag set by
            // membership in the active-key set.
            return ModuleCatalog.Modules.Select(m => new McpModuleInfo(m.Key, m.Name, active.Contains(m.Key))).ToList();
        }

        [McpServerResource(UriTemplate = "flex://job/{id}", Name = "job_summary", MimeType = "application/json")]
        [Description("A summary of one job in the calling organization. Requires the ViewJobs permission.")]
        public async Task<McpJobSummary> Job([Description("Job id.")] int id, CancellationToken ct)
        {
            // The permission check runs before any database access, so a key without ViewJobs is
            // denied without a lookup.
            _caller.RequirePermission("ViewJobs");
            var organizationId = _caller.OrganizationId;

            // Matching on both id and organization makes another organization's job look the same
            // as a missing one; the includes load the customer and status definition for the
            // mapper.
            var job = await _db.Jobs.AsNoTracking()
                .Include(j => j.Customer)
                .Include(j => j.JobStatusDefinition)
                .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);

            if (job is null)
            {
                throw new McpException("The requested job does not exist.");
            }

            return McpMappers.JobSummary(job);
        }
    }
}
