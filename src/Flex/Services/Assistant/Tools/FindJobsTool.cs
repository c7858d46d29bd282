/*
 * Answers a job search for the assistant when the caller holds ViewJobs. It reads "query" and
 * "openOnly" from the tool input and matches the whole trimmed query as one case-insensitive
 * substring against job number, description and customer name. The search stays inside the
 * caller's organization, and "openOnly" can drop closed jobs. The newest ten matches come back as
 * JSON, or a plain sentence when nothing matches.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Lets the model turn "bill the customer for this job" into an invoice: it resolves the
/// natural-language reference to a job number, after which create_invoice_for_job takes the
/// job id. A read tool, but gated on ViewJobs since a job's customer is sensitive.
/// </summary>
public sealed class FindJobsTool : IAssistantTool
{
    /// <summary>
    /// Statuses dropped when openOnly is set; every other status counts as open.
    /// </summary>
    private static readonly JobStatus[] ClosedStatuses = { JobStatus.Completed, JobStatus.Cancelled };

    public string Name => "find_jobs";

    public string Description =>
        "Search the organization's jobs by job number, description or customer name. Returns up to 10 " +
        "with job id, number, customer, status and description. Use the job id with " +
        "create_invoice_for_job.";

    public bool IsWrite => false;

    public JsonElement InputSchema { get; } = ToolSchema.Parse(@"{
      ""type"":""object"",
      ""properties"":{
        ""query"":{""type"":""string"",""description"":""Job number, description or customer name to search for.""},
        ""openOnly"":{""type"":""boolean"",""description"":""When true, exclude completed and cancelled jobs. Default false.""}
      },
      ""required"":[""query""]
    }");

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewJobs")) return "You do not have permission to view jobs.";

        // A missing "query" property or a JSON null both become empty, so they get the "Provide a
        // search term." reply.
        var query = input.TryGetProperty("query", out var q) ? q.GetString() ?? string.Empty : string.Empty;
        if (string.IsNullOrWhiteSpace(query)) return "Provide a search term.";

        // Lower-casing here and on each column makes the match case-insensitive, e.g. " Smith "
        // becomes "smith" and matches "John Smith".
        var term = query.Trim().ToLower();
        // Only a JSON true turns the filter on; a missing property, false, or the string "true"
        // all leave it off.
        var openOnly = input.TryGetProperty("openOnly", out var o) && o.ValueKind == JsonValueKind.True;
        var orgId = context.OrganizationId;

        var q2 = context.Db.Jobs.AsNoTracking().Include(j => j.Customer)
            .Where(j => j.OrganizationId == orgId
                && (j.JobNumber.ToLower().Contains(term)
                    || (j.Description != null && j.Description.ToLower().Contains(term))
                    || (j.Customer != null && j.Customer.Name.ToLower().Contains(term))));
        // Added as a second Where, so it narrows the same organization-scoped search.
        if (openOnly) q2 = q2.Where(j => !ClosedStatuses.Contains(j.Status));

        // Highest ids come first, and at most ten rows are returned.
        var jobs = await q2.OrderByDescending(j => j.Id).Take(10)
            .Select(j => new { id = j.Id, jobNumber = j.JobNumber, customer = j.Customer != null ? j.Customer.Name : null,
                status = j.Status.ToString(), description = j.Description })
            .ToListAsync(ct);

        // An empty result gets a sentence instead of an empty JSON array.
        return jobs.Count == 0 ? "No matching jobs." : ToolSchema.Json(jobs);
    }
}
