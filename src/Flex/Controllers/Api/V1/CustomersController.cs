/*
 * Serves the customer endpoints of the versioned API, always scoped to the caller's organization.
 * The two write actions first resolve the acting user, then pass the request to the customer
 * service and turn its result into a response. Update can also check an If-Match tag against the
 * customer's current state before writing. Reads start from ScopedCustomers, narrow it with
 * optional filters, and hand it to a cursor pager keyed on SyncId. Map and MapLocation shape
 * entities into DTOs. Update's tag check is computed from Map's output, so editing Map changes the
 * tags it compares.
 */
using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Customers;
using Flex.ViewModels.Customers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Versioned API endpoints for customers and their locations.</summary>
[Route("api/v1/customers")]
public sealed class CustomersController : ApiV1ControllerBase
{
    /// <summary>
    /// In this controller the context is used only for reads; the two write actions go through the
    /// customer service instead.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly ICustomerService _customers;

    /// <summary>Initializes the controller.</summary>
    public CustomersController(ApplicationDbContext db, ICustomerService customers)
    {
        _db = db;
        _customers = customers;
    }

    /// <summary>Create a customer. 201 with the canonical body and a Location header.</summary>
    [HttpPost]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageCustomers")]
    [ProducesResponseType(typeof(CustomerDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<CustomerDto>> Create(
        [FromBody] CustomerWriteRequest request,
        CancellationToken ct)
    {
        // When a failure is present it is returned as is, before any service call. The
        // null-forgiving user! below assumes that user is set whenever failure is null.
        var (user, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The service receives the converted request, the caller's organization and the acting
        // user's id. Its outcome is translated by FromCustomerWriteResult.
        CustomerWriteResult result = await _customers.CreateAsync(request.ToServiceRequest(), OrganizationId, user!.Id, ct);

        // On success, Map shapes the body and the lambda builds the Location path from the new id.
        // For example, id 42 gives /api/v1/customers/42.
        return FromCustomerWriteResult(result, Map, customer => $"/api/v1/customers/{customer.Id}");
    }

    /// <summary>Update a customer. An optional If-Match header, when sent, must match the tag of
    /// the current customer: a missing customer is a 404 ahead of it, and a mismatch is 412;
    /// omitted, the update is last-write-wins.</summary>
    [HttpPut("{id:int}")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageCustomers")]
    [ProducesResponseType(typeof(CustomerDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status412PreconditionFailed)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<CustomerDto>> Update(
        int id,
        [FromBody] CustomerWriteRequest request,
        CancellationToken ct)
    {
        var (user, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // When the header is absent, StringValues.ToString gives an empty string. The whitespace
        // check therefore treats a missing header and a blank one alike: there is no precondition,
        // and the write is last-write-wins.
        string? ifMatch = Request.Headers.IfMatch.ToString();
        if (!string.IsNullOrWhiteSpace(ifMatch))
        {
            // The customer is loaded org-scoped, so a foreign-org id is a plain 404 ahead of the tag compare.
            Customer? existing = await ScopedCustomers().FirstOrDefaultAsync(c => c.Id == id, ct);
            if (existing is null)
            {
                return NotFoundProblem("The requested customer does not exist.");
            }

            // The current tag is computed from the mapped DTO, not read from storage, so every
            // field Map copies affects whether the sent tag matches.
            if (!ETagHelper.Matches(ifMatch, ETagHelper.Compute(Map(existing))))
            {
                return PreconditionFailedProblem();
            }
        }

        // Without If-Match, no lookup runs here, so the response for a missing or foreign id comes
        // from the service's result.
        CustomerWriteResult result = await _customers.UpdateAsync(
            id, request.ToServiceRequest(), OrganizationId, user!.Id, ct);
        // No Location builder is passed here, unlike in Create.
        return FromCustomerWriteResult(result, Map);
    }

    /// <summary>Lists the organization's customers, cursor-paged, with optional filters and search.</summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewCustomers")]
    [ProducesResponseType(typeof(PagedResponse<CustomerDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<CustomerDto>>> List(
        [FromQuery]
        string? after,
        [FromQuery]
        int? limit,
        [FromQuery]
        DateTime? updatedSince,
        [FromQuery]
        bool? isActive,
        [FromQuery]
        CustomerType? customerType,
        [FromQuery]
        CustomerStatus? status,
        [FromQuery]
        string? search,
        CancellationToken ct)
    {
        // Each filter below adds another Where to this query, so all the filters that are supplied
        // must hold together.
        IQueryable<Customer> query = ScopedCustomers();

        if (updatedSince is { } since)
        {
            // The cutoff is normalized to UTC before it is compared with the stored dates.
            DateTime cutoff = ApiQueryHelpers.AsUtc(since);
            // A customer that has never been modified falls back to CreatedDate. For example, one
            // created at 10:00 with no ModifiedDate is included for updatedSince=09:00.
            query = query.Where(c => (c.ModifiedDate ?? c.CreatedDate) >= cutoff);
        }

        if (isActive is { } active)
        {
            query = query.Where(c => c.IsActive == active);
        }

        if (customerType is { } type)
        {
            query = query.Where(c => c.CustomerType == type);
        }

        if (status is { } customerStatus)
        {
            query = query.Where(c => c.CustomerStatus == customerStatus);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Lowercasing both the term and the columns makes the search a case-insensitive
            // substring match. For example, "  ACME " becomes "acme" and matches the name "Acme
            // Tools". Null CompanyName or Email values are guarded, so they simply don't match.
            string term = search.Trim().ToLower();
            query = query.Where(c =>
                c.Name.ToLower().Contains(term)
                || (c.CompanyName != null && c.CompanyName.ToLower().Contains(term))
                || (c.Email != null && c.Email.ToLower().Contains(term)));
        }

        // The pager receives the raw after and limit values, SyncId as its key selector, and Map
        // to shape each row.
        return this.Paged(query, after, limit, c => c.SyncId, Map, ct);
    }

    /// <summary>Gets one customer by its local integer id, returned with its entity tag.</summary>
    [HttpGet("{id:int}")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewCustomers")]
    [ProducesResponseType(typeof(CustomerDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CustomerDto>> Get(int id, CancellationToken ct)
    {
        // Because the lookup is org-scoped and excludes deleted rows, a customer from another
        // organization or a deleted one gets the same 404 as an id that doesn't exist.
        Customer? customer = await ScopedCustomers().FirstOrDefaultAsync(c => c.Id == id, ct);
        if (customer is null)
        {
            return NotFoundProblem("The requested resource does not exist.");
        }

        // The mapped DTO is handed to WithETag, which supplies the entity tag on the response.
        return WithETag(Map(customer));
    }

    /// <summary>A customer's locations, cursor-paged. A customer that is not visible to the
    /// caller (other organization or deleted) is a 404.</summary>
    [HttpGet("{id:int}/locations")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewCustomers")]
    [ProducesResponseType(typeof(PagedResponse<CustomerLocationDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PagedResponse<CustomerLocationDto>>> Locations(
        int id,
        [FromQuery]
        string? after,
        [FromQuery]
        int? limit,
        [FromQuery]
        bool? isActive,
        CancellationToken ct)
    {
        // AnyAsync checks that the parent exists without loading it. This check is the only
        // scoping for this action: the address query below filters by CustomerId alone, not by
        // organization or deletion.
        bool parentVisible = await ScopedCustomers().AnyAsync(c => c.Id == id, ct);
        if (!parentVisible)
        {
            return NotFoundProblem("The requested resource does not exist.");
        }

        IQueryable<CustomerAddress> query = _db.CustomerAddresses
            .AsNoTracking()
            .Where(a => a.CustomerId == id);

        if (isActive is { } active)
        {
            query = query.Where(a => a.IsActive == active);
        }

        // Locations are paged on their own SyncId and shaped by MapLocation, using the same pager
        // as the customer list.
        return await this.Paged(query, after, limit, a => a.SyncId, MapLocation, ct);
    }

    /// <summary>The caller's organization's customers that are not deleted, read without tracking.</summary>
    private IQueryable<Customer> ScopedCustomers()
    {
        // The property is copied into a local, so the query captures a plain int value rather than
        // reading the controller property.
        int organizationId = OrganizationId;
        return _db.Customers
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && !c.IsDeleted);
    }

    /// <summary>
    /// Enum fields are sent as their names through ToString. UpdatedAt carries ModifiedDate as it
    /// is, so a customer that has never been modified has no UpdatedAt, even though the
    /// updatedSince filter falls back to CreatedDate.
    /// </summary>
    private static CustomerDto Map(Customer c) => new()
    {
        Id = c.Id,
        SyncId = c.SyncId,
        Name = c.Name,
        CompanyName = c.CompanyName,
        CustomerType = c.CustomerType.ToString(),
        PrimaryContact = c.PrimaryContact,
        Email = c.Email,
        Phone = c.Phone,
        MobilePhone = c.MobilePhone,
        Address = c.Address,
        Address2 = c.Address2,
        City = c.City,
        State = c.State,
        PostalCode = c.PostalCode,
        Country = c.Country,
        TaxId = c.TaxId,
        IsTaxExempt = c.IsTaxExempt,
        PriceTier = c.PriceTier.ToString(),
        PaymentTerms = c.PaymentTerms.ToString(),
        CreditLimit = c.CreditLimit,
        CurrentBalance = c.CurrentBalance,
        StoreCreditBalance = c.StoreCreditBalance,
        Status = c.CustomerStatus.ToString(),
        WarningNotes = c.WarningNotes,
        Notes = c.Notes,
        IsActive = c.IsActive,
        CreatedAt = c.CreatedDate,
        UpdatedAt = c.ModifiedDate,
    };

    /// <summary>
    /// Field for field copy of an address. Its CustomerId lets a client link the location back to
    /// the customer it was listed under.
    /// </summary>
    private static CustomerLocationDto MapLocation(CustomerAddress a) => new()
    {
        Id = a.Id,
        SyncId = a.SyncId,
        CustomerId = a.CustomerId,
        Name = a.Name,
        Address = a.Address,
        Address2 = a.Address2,
        City = a.City,
        State = a.State,
        PostalCode = a.PostalCode,
        Country = a.Country,
        IsMailingAddress = a.IsMailingAddress,
        IsActive = a.IsActive,
        Notes = a.Notes,
        CreatedAt = a.CreatedDate,
        UpdatedAt = a.ModifiedDate,
    };
}
