/*
 * Manages the organization's vendor records. Every read starts from Scoped, an untracked query
 * already filtered to the caller's organization. List layers the optional filters onto that query,
 * and Get narrows it to one row. Create and Update first resolve the acting user, then map the API
 * body with ToServiceRequest and delegate to the vendor service. FromFailure turns any non-success
 * outcome into a problem response.
 */
using System.Linq.Expressions;
using Flex.Api;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Vendors;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

// The organization's vendor catalog: org-scoped, offset-paged reads under
// ViewPurchaseOrders and shared-service mutations under ManageVendors.
[Route("api/v1/vendors")]
public sealed class VendorsController : ApiV1ControllerBase
{
    /// <summary>
    /// Shared by the unparseable-id case, the missing-row case and the service's NotFound outcome,
    /// so callers get the same 404 text in each.
    /// </summary>
    private const string VendorNotFoundDetail = "The requested vendor does not exist.";

    private readonly ApplicationDbContext _db;
    private readonly IVendorService _vendors;

    public VendorsController(ApplicationDbContext db, IVendorService vendors)
    {
        _db = db;
        _vendors = vendors;
    }

    /// <summary>List the organization's vendors, optionally filtered by <c>search</c> /
    /// <c>updatedSince</c>, offset-paged. Inactive vendors are hidden unless
    /// <c>includeInactive=true</c>.</summary>
    [HttpGet]
    [CsvList]
    [Authorize(Policy = "ViewPurchaseOrders")]
    [ProducesResponseType(typeof(PagedResponse<VendorDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<VendorDto>>> List(
        [FromQuery] string? search,
        [FromQuery] bool includeInactive,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // Starting from Scoped ensures the organization filter applies before any optional filter
        // is added.
        IQueryable<Vendor> query = Scoped();
        if (!includeInactive)
            query = query.Where(v => v.IsActive);

        // Whitespace-only search is ignored. Otherwise "  Acme " becomes "acme" and matches a
        // vendor named "ACME Supply". The explicit null checks keep vendors without contact
        // details from erroring and simply exclude them from those two comparisons.
        if (!string.IsNullOrWhiteSpace(search))
        {
            // EF translates these contains calls; filter-first, never scanned in C#.
            string term = search.Trim().ToLower();
            query = query.Where(v =>
                v.Name.ToLower().Contains(term)
                || (v.ContactName != null && v.ContactName.ToLower().Contains(term))
                || (v.ContactEmail != null && v.ContactEmail.ToLower().Contains(term)));
        }

        // AsUtc normalizes the cutoff first. A vendor matches when either its UpdatedAt or its
        // CreatedAt is at or after that cutoff.
        if (updatedSince is { } since)
        {
            DateTime sinceUtc = ApiQueryHelpers.AsUtc(since);
            query = query.Where(v => v.UpdatedAt >= sinceUtc || v.CreatedAt >= sinceUtc);
        }

        // No database call happens here. The composed query goes to the base class's Paged helper
        // with SyncId as the key selector and ToDto as the projection.
        return Paged(query, after, limit, v => v.SyncId, ToDto, ct);
    }

    /// <summary>Read one vendor by numeric id or sync-id GUID.</summary>
    [HttpGet("{id}")]
    [Authorize(Policy = "ViewPurchaseOrders")]
    [ProducesResponseType(typeof(VendorDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<VendorDto>> Get(string id, CancellationToken ct)
    {
        IQueryable<Vendor> query = Scoped();
        // The integer parse runs first, so "42" is looked up by numeric id. A GUID string fails
        // that parse and falls to the sync-id branch. Any other text returns 404 without querying.
        if (int.TryParse(id, out int numericId))
            query = query.Where(v => v.Id == numericId);
        else if (Guid.TryParse(id, out Guid syncId))
            query = query.Where(v => v.SyncId == syncId);
        else
            return NotFoundProblem(VendorNotFoundDetail);

        Vendor? vendor = await query.FirstOrDefaultAsync(ct);
        return vendor is null ? NotFoundProblem(VendorNotFoundDetail) : WithETag(ToDto(vendor));
    }

    /// <summary>Create a vendor through the shared vendor service.</summary>
    [HttpPost]
    [Idempotent]
    [Authorize(Policy = "ManageVendors")]
    [ProducesResponseType(typeof(VendorDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<VendorDto>> Create(
        [FromBody] VendorWriteApiRequest request, CancellationToken ct)
    {
        // ResolveActorAsync yields either an actor or a problem. A problem returns before the
        // service is touched, which is why actor is dereferenced with ! below.
        var (actor, problem) = await ResolveActorAsync();
        if (problem is not null)
            return problem;

        // On success the Location header points at the numeric id, not the SyncId.
        var result = await _vendors.CreateAsync(ToServiceRequest(request), actor!, ct);
        return result.Outcome == VendorWriteOutcome.Success
            ? Created($"/api/v1/vendors/{result.Vendor!.Id}",
                ToDto(result.Vendor))
            : FromFailure(result);
    }

    /// <summary>Update a vendor through the shared vendor service.</summary>
    [HttpPatch("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageVendors")]
    [ProducesResponseType(typeof(VendorDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<VendorDto>> Update(
        int id, [FromBody] VendorWriteApiRequest request, CancellationToken ct)
    {
        var (actor, problem) = await ResolveActorAsync();
        if (problem is not null)
            return problem;

        // The int route constraint means a GUID in the path never reaches this action. Only
        // numeric ids can be updated.
        var result = await _vendors.UpdateAsync(id, ToServiceRequest(request), actor!, ct);
        return result.Outcome == VendorWriteOutcome.Success
            ? Ok(ToDto(result.Vendor!))
            : FromFailure(result);
    }

    /// <summary>
    /// Only called with non-success results. NotFound becomes 404 and DuplicateName becomes 409.
    /// Every other outcome becomes a 422 field error, defaulting to the "name" field and a generic
    /// message when the service supplies none.
    /// </summary>
    private ActionResult FromFailure(VendorWriteResult result) => result.Outcome switch
    {
        VendorWriteOutcome.NotFound =>
            NotFoundProblem(VendorNotFoundDetail),
        VendorWriteOutcome.DuplicateName =>
            ConflictProblem(result.Message ?? "A vendor with this name already exists."),
        _ => FieldValidationProblem(
            result.ErrorField ?? "name",
            result.Message ?? "The vendor is not valid.",
            StatusCodes.Status422UnprocessableEntity),
    };

    /// <summary>
    /// A null body produces a request with every field null, leaving validation to the vendor
    /// service.
    /// </summary>
    private static VendorWriteRequest ToServiceRequest(VendorWriteApiRequest? r) => new()
    {
        Name = r?.Name,
        Description = r?.Description,
        ContactName = r?.ContactName,
        ContactEmail = r?.ContactEmail,
        ContactPhone = r?.ContactPhone,
        Website = r?.Website,
        DefaultShippingCompany = r?.DefaultShippingCompany,
        IsActive = r?.IsActive,
    };

    /// <summary>
    /// OrganizationId is copied into a local, so the filter is built on a plain int value.
    /// AsNoTracking suits these reads because their entities are only projected, never saved.
    /// </summary>
    private IQueryable<Vendor> Scoped()
    {
        int organizationId = OrganizationId;
        return _db.Vendors
            .AsNoTracking()
            .Where(v => v.OrganizationId == organizationId);
    }

    /// <summary>
    /// Arguments are positional and must stay in VendorDto's constructor order.
    /// </summary>
    private static VendorDto ToDto(Vendor v) => new(
        v.Id,
        v.SyncId,
        v.Name,
        v.Description,
        v.ContactName,
        v.ContactEmail,
        v.ContactPhone,
        v.Website,
        v.DefaultShippingCompany,
        v.IsActive,
        v.CreatedAt,
        v.UpdatedAt);
}
