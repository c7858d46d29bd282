/*
 * Lists one organization's API request log as a cursor-paginated JSON page, which can also be
 * returned as CSV. List checks the `after` cursor and `statusClass` and turns a 400 validation
 * problem on bad input. It then builds an ApiActivityQuery for the caller's OrganizationId and
 * passes it to IApiActivityService.ListAsync. Each returned entry goes through ToDto, and the page
 * is wrapped with an ETag. NextCursor holds the last page's next id as plain digits, and the
 * client sends it back as `after` to get the following page.
 */
using System.Globalization;
using Flex.Api.Csv;
using Flex.Services;
using Flex.ViewModels.Api.V1.Activity;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Resource: API request activity. Cursor paginated on the log's primary key.
/// </summary>
[Route("api/v1/activity")]
public sealed class ActivityController : ApiV1ControllerBase
{
    private readonly IApiActivityService _activity;

    public ActivityController(IApiActivityService activity)
    {
        _activity = activity;
    }

    /// <summary>List API request activity with status-class and API-key filters.</summary>
    [HttpGet]
    [CsvList]
    [Authorize(Policy = "ManageOrganizations")]
    [ProducesResponseType(typeof(PagedResponse<ApiActivityDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<ApiActivityDto>>> List(
        [FromQuery] DateTime? since,
        [FromQuery] DateTime? until,
        [FromQuery] int? apiKeyId,
        [FromQuery] int? statusClass,
        [FromQuery] string? search,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        long? afterId = null;
        if (!string.IsNullOrWhiteSpace(after))
        {
            // NumberStyles.None accepts only digits once the value is trimmed. For example, " 42 "
            // parses to 42, while "-1", "+7" and "1,000" fail and get a 400 on the `after` field.
            if (!long.TryParse(after.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedAfter))
                return FieldValidationProblem(nameof(after), "The 'after' cursor is not a valid activity id.");
            afterId = parsedAfter;
        }

        // The pattern only matches a non-null value, so an omitted statusClass means no filter. A
        // value of 0 or 6 is rejected.
        if (statusClass is < 1 or > 5)
            return FieldValidationProblem(nameof(statusClass),
                "statusClass must be 1-5 (e.g. 4 for 4xx responses).");

        // NewestFirst = false keeps the page ascending by id, so an `after` cursor resumes just
        // past that id. Any limit of zero or below falls back to DefaultLimit, so limit=-3 also
        // gets the default page size.
        var page = await _activity.ListAsync(OrganizationId, new ApiActivityQuery
        {
            FromUtc = since is null ? null : ApiQueryHelpers.AsUtc(since.Value),
            ToUtc = until is null ? null : ApiQueryHelpers.AsUtc(until.Value),
            ApiKeyId = apiKeyId,
            StatusClass = statusClass,
            Search = search,
            AfterId = afterId,
            Limit = limit is > 0 ? limit.Value : ApiActivityService.DefaultLimit,   // 0 (or unset) → default page
            NewestFirst = false
        }, ct);

        // NextCursor is null when the service reports no further page. Otherwise it is written
        // with the invariant culture so the `after` parser above can read it back.
        return WithETag(new PagedResponse<ApiActivityDto>
        {
            Items = page.Items.Select(ToDto).ToList(),
            NextCursor = page.NextAfterId?.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>
    /// Copies the entry field by field; the entry's TimestampUtc becomes CreatedAt.
    /// </summary>
    internal static ApiActivityDto ToDto(ApiActivityEntry e) => new()
    {
        Id = e.Id,
        ApiKeyId = e.ApiKeyId,
        KeyName = e.KeyName,
        KeyPrefix = e.KeyPrefix,
        Method = e.Method,
        Path = e.Path,
        McpMethod = e.McpMethod,
        McpTool = e.McpTool,
        StatusCode = e.StatusCode,
        AuthFailure = e.AuthFailure,
        DurationMs = e.DurationMs,
        RemoteIp = e.RemoteIp,
        CreatedAt = e.TimestampUtc
    };
}
