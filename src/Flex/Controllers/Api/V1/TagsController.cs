/*
 * Returns one page of tags for the caller's organization, always leaving out soft-deleted tags and
 * leaving out inactive ones unless includeInactive is true. An optional search narrows by name.
 * The inherited Paged helper then pages the filtered query, keyed on SyncId with the after cursor
 * and limit.
 */
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Tags in the calling API key's organization, sync-friendly.</summary>
[Route("api/v1/tags")]
public sealed class TagsController : ApiV1ControllerBase
{
    private readonly ApplicationDbContext _db;

    public TagsController(ApplicationDbContext db) => _db = db;

    /// <summary>List tags, paged by SyncId for merge-sync.</summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey",
              Policy = "ViewCustomers")]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<TagDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<TagDto>>> List(
        [FromQuery] string? search,
        [FromQuery] bool includeInactive = false,
        [FromQuery] string? after = null,
        [FromQuery] int? limit = null,
        CancellationToken ct = default)
    {
        int organizationId = OrganizationId;
        IQueryable<Tag> query = _db.Tags.Where(t => t.OrganizationId == organizationId && !t.IsDeleted);
        if (!includeInactive)
            query = query.Where(t => t.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text goes through the same Tag.Normalize form that NormalizedName holds,
            // so Contains compares like with like. A whitespace-only search adds no filter.
            string needle = Tag.Normalize(search);
            query = query.Where(t => t.NormalizedName.Contains(needle));
        }

        // SyncId is the paging key. The projection copies only the DTO fields from each tag.
        return await Paged(query, after, limit, t => t.SyncId,
            t => new TagDto { Id = t.Id, SyncId = t.SyncId, Name = t.Name, ColorHex = t.ColorHex, IsActive = t.IsActive }, ct);
    }
}
