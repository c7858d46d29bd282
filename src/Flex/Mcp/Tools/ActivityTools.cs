/*
 * Exposes the organization's API and MCP request log as one read-only MCP tool. The tool pages
 * with the activity service's own numeric id cursor rather than the Sync Id cursor used by
 * McpPaging.PageAsync. It checks the ManageOrganizations permission first, then validates the
 * cursor and the status class. It then builds an ApiActivityQuery scoped to the caller's
 * organization and maps each returned entry to an McpApiActivity. The next cursor is the service's
 * NextAfterId written with the invariant culture, so it parses back the same way on the next call.
 */
using System.ComponentModel;
using System.Globalization;
using Flex.Services;
using Flex.ViewModels.Settings;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// The API and MCP activity feed - the audit log of which key called which path or MCP tool.
/// Requires the ManageOrganizations permission.
/// </summary>
[McpServerToolType]
public sealed class ActivityTools
{
    private readonly IApiActivityService _activity;
    private readonly IMcpCallerContext _caller;

    public ActivityTools(IApiActivityService activity, IMcpCallerContext caller)
    {
        _activity = activity;
        _caller = caller;
    }

    [McpServerTool(Name = "list_api_activity", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's logged API and MCP requests (audit log: which key called "
        + "which path or MCP tool, status, duration, time; authFailure is key_expired or ip_not_allowed "
        + "when a key was refused for its expiry or IP allow-list). Never includes tokens, bodies or tool "
        + "arguments; rows are kept 90 days. Newest first by default. Requires ManageOrganizations.")]
    public async Task<McpPage<McpApiActivity>> ListApiActivity(
        [Description("Optional: only requests that started at/after this ISO-8601 UTC instant, e.g. 2026-09-22T00:00:00Z.")] DateTime? since = null,
        [Description("Optional: only requests that started before this ISO-8601 UTC instant (exclusive).")] DateTime? until = null,
        [Description("Optional: only requests made with this API key id.")] int? apiKeyId = null,
        [Description("Optional HTTP status class 1-5, e.g. 2 for 2xx, 4 for 4xx.")] int? statusClass = null,
        [Description("Optional case-insensitive match against the path, MCP method and MCP tool name, e.g. update_job_status.")] string? search = null,
        [Description("Newest first (default true); false walks the log oldest first so new rows can be followed with 'after'.")] bool newestFirst = true,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // The permission check runs before any input is parsed, so a caller without
        // ManageOrganizations gets that refusal even when the cursor is malformed.
        _caller.RequirePermission("ManageOrganizations");

        // The cursor is this feed's own keyset (Id) and must parse as one.
        long? afterId = null;
        if (!string.IsNullOrWhiteSpace(after))
        {
            // NumberStyles.None accepts digits only, so "1,234", "+5" or "-5" is refused, while
            // outer spaces are already removed by Trim; a blank or whitespace cursor leaves
            // afterId null and starts at the first page.
            if (!long.TryParse(after.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                throw new McpException("The 'after' cursor is not a valid activity id.");
            afterId = parsed;
        }
        // The band is the hundreds digit of the HTTP status, so 4 selects 400-499; 0 or 6 is
        // refused here instead of reaching the service.
        if (statusClass is { } band && (band < 1 || band > 5))
            throw new McpException("statusClass must be 1-5 (e.g. 4 for 4xx responses).");

        // The limit is normalised before the query is built, so null or 0 becomes 50 and 500
        // becomes 200.
        var page = await _activity.ListAsync(_caller.OrganizationId, new ApiActivityQuery
        {
            FromUtc = since,
            ToUtc = until,
            ApiKeyId = apiKeyId,
            StatusClass = statusClass,
            Search = search,
            AfterId = afterId,
            Limit = McpPaging.NormalizeLimit(limit),
            NewestFirst = newestFirst,
        }, ct);

        var items = page.Items.Select(e => new McpApiActivity(
            e.Id, e.ApiKeyId, e.KeyName, e.KeyPrefix, e.Method, e.Path, e.McpMethod, e.McpTool,
            e.StatusCode, e.DurationMs, e.RemoteIp, e.TimestampUtc, e.AuthFailure)).ToList();
        // A null NextAfterId gives a null nextCursor, which marks the last page.
        return new McpPage<McpApiActivity>(items,
            page.NextAfterId?.ToString(CultureInfo.InvariantCulture));
    }
}
