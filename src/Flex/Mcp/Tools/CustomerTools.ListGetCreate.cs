/*
 * Exposes customer listing, lookup and creation as MCP tools, and each tool first checks a
 * permission on the caller context. Reads start from ScopedCustomers, which keeps only the
 * caller's organization and non-deleted rows, so ids and cursors from elsewhere behave as not
 * found. list_customers adds optional filters to that query and passes it to McpPaging.PageAsync,
 * which orders the rows by id and uses SyncId as the cursor. create_customer builds a
 * SaveCustomerRequest and passes it to ICustomerService.CreateAsync with the organization and the
 * acting user, then turns the outcome into a customer or an McpException.
 */
using System.ComponentModel;
using System.Linq;

using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Customers;

using Microsoft.EntityFrameworkCore;

using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>Customer reads and creates.</summary>
[McpServerToolType]
public sealed class CustomerTools
{
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;
    private readonly ICustomerService _customers;

    public CustomerTools(ApplicationDbContext db, IMcpCallerContext caller, ICustomerService customers)
    {
        _db = db;
        _caller = caller;
        _customers = customers;
    }

    [McpServerTool(Name = "list_customers", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List the organization's customers, oldest first, one page at a time. Filters combine with " +
        "AND. Requires ViewCustomers.")]
    public async Task<McpPage<McpCustomer>> ListCustomers(
        [Description("Optional case-insensitive substring matched against name, company name and e-mail.")] string? search = null,
        [Description("Optional: only active (true) or deactivated (false) customers.")] bool? isActive = null,
        [Description("Optional customer type: EndCustomer, Installer, Distributor or Commercial.")] string? customerType = null,
        [Description("Optional status flag: None, Preferred or Difficult.")] string? status = null,
        [Description("Optional: only customers created or edited at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // Runs before any filter is parsed or any query is built.
        _caller.RequirePermission("ViewCustomers");

        var query = ScopedCustomers();

        if (updatedSince is { } since)
        {
            var utc = ToUtc(since);
            // Rows that were never edited have a null ModifiedDate and are compared by CreatedDate
            // instead, so a newly created customer counts as updated since its creation.
            query = query.Where(c => (c.ModifiedDate ?? c.CreatedDate) >= utc);
        }

        // Each filter adds another Where to the same query, so all supplied filters must hold
        // together.
        if (isActive is { } active)
        {
            query = query.Where(c => c.IsActive == active);
        }

        if (!string.IsNullOrWhiteSpace(customerType))
        {
            // Enum.TryParse also accepts numeric strings, so "99" would parse; IsDefined rejects
            // any value that names no member, and the error lists the valid names.
            if (!Enum.TryParse<CustomerType>(customerType.Trim(), ignoreCase: true, out var type) ||
                !Enum.IsDefined(type))
            {
                throw new McpException(
                    $"Unknown customerType. Expected one of: {string.Join(", ", Enum.GetNames<CustomerType>())}.");
            }

            query = query.Where(c => c.CustomerType == type);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            if (!Enum.TryParse<CustomerStatus>(status.Trim(), ignoreCase: true, out var flag) ||
                !Enum.IsDefined(flag))
            {
                throw new McpException(
                    $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames<CustomerStatus>())}.");
            }

            query = query.Where(c => c.CustomerStatus == flag);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and each column are both lowercased so the match ignores case; CompanyName
            // and Email are checked for null because they are optional.
            var term = search.Trim().ToLower();
            query = query.Where(c =>
                c.Name.ToLower().Contains(term) ||
                (c.CompanyName != null && c.CompanyName.ToLower().Contains(term)) ||
                (c.Email != null && c.Email.ToLower().Contains(term)));
        }

        // Filters are applied before paging, so the cursor lookup in PageAsync runs against the
        // filtered query. If the row named by after no longer matches, for example it was
        // deactivated while isActive is true, the call fails with the unknown-cursor error.
        return await McpPaging.PageAsync(query, after, limit, c => c.SyncId, McpMappers.Customer, ct);
    }

    [McpServerTool(Name = "get_customer", ReadOnly = true, OpenWorld = false)]
    [Description("Get one customer. Requires ViewCustomers.")]
    public async Task<McpCustomer> GetCustomer(
        [Description("Customer id from list_customers.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewCustomers");

        // Because the lookup goes through ScopedCustomers, a deleted customer or one from another
        // organization yields the same not-found error as an id that does not exist.
        var customer = await ScopedCustomers().FirstOrDefaultAsync(c => c.Id == id, ct);
        if (customer is null)
        {
            throw new McpException("The requested customer does not exist.");
        }

        return McpMappers.Customer(customer);
    }

    [McpServerTool(Name = "create_customer", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Create a customer. Requires ManageCustomers. The customer is created active with a zero " +
        "balance; country defaults to USA; when any of address/city/state/postalCode is given a " +
        "Primary Address location is created too. Attributed to the API key's creator.")]
    public async Task<McpCustomer> CreateCustomer(
        [Description("Customer display name (required).")] string name,
        [Description("Optional company name.")] string? companyName = null,
        [Description("Optional customer type: EndCustomer (default), Installer, Distributor or Commercial.")] string? customerType = null,
        [Description("Optional primary contact name.")] string? primaryContact = null,
        [Description("Optional e-mail.")] string? email = null,
        [Description("Optional phone.")] string? phone = null,
        [Description("Optional mobile phone.")] string? mobilePhone = null,
        [Description("Optional street address.")] string? address = null,
        [Description("Optional second address line.")] string? address2 = null,
        [Description("Optional city.")] string? city = null,
        [Description("Optional state/region.")] string? state = null,
        [Description("Optional postal code.")] string? postalCode = null,
        [Description("Optional country; defaults to USA.")] string? country = null,
        [Description("Optional tax id.")] string? taxId = null,
        [Description("Optional notes.")] string? notes = null,
        CancellationToken ct = default)
    {
        // The permission is checked before the actor is resolved, and actor.Id is passed to
        // CreateAsync as the acting user.
        _caller.RequirePermission("ManageCustomers");
        var actor = await _caller.RequireActorAsync(ct);

        // A null name becomes an empty string, so the request never carries null; whether that is
        // accepted is left to CreateAsync. Country is passed on unchanged, even when it is null.
        var request = new SaveCustomerRequest
        {
            Name = name ?? string.Empty,
            CompanyName = companyName,
            PrimaryContact = primaryContact,
            Email = email,
            Phone = phone,
            MobilePhone = mobilePhone,
            Address = address,
            Address2 = address2,
            City = city,
            State = state,
            PostalCode = postalCode,
            Country = country,
            TaxId = taxId,
            Notes = notes,
        };

        // When customerType is blank, request.CustomerType keeps whatever default
        // SaveCustomerRequest sets; a value that is present is validated the same way as in
        // list_customers.
        if (!string.IsNullOrWhiteSpace(customerType))
        {
            if (!Enum.TryParse<CustomerType>(customerType.Trim(), ignoreCase: true, out var type) ||
                !Enum.IsDefined(type))
            {
                throw new McpException(
                    $"Unknown customerType. Expected one of: {string.Join(", ", Enum.GetNames<CustomerType>())}.");
            }

            request.CustomerType = type;
        }

        var result = await _customers.CreateAsync(request, _caller.OrganizationId, actor.Id, ct);

        switch (result.Outcome)
        {
            case CustomerWriteOutcome.Success:
                return McpMappers.Customer(result.Customer!);
            case CustomerWriteOutcome.Invalid:
                // Errors are joined as member and message pairs separated by semicolons, so two
                // errors read "Validation failed: Name: msg1; Email: msg2".
                throw new McpException(
                    "Validation failed: " +
                    string.Join("; ", result.ValidationErrors.Select(e => $"{e.MemberName}: {e.ErrorMessage}")));
            default:
                // Any other outcome reports the service's message, or a generic one when the
                // service gives none.
                throw new McpException(result.Message ?? "The customer could not be created.");
        }
    }

    /// <summary>
    /// The caller's organization's customers, untracked and excluding deleted ones.
    /// </summary>
    private IQueryable<Customer> ScopedCustomers()
    {
        // The organization id is copied into a local, so the query captures that value rather than
        // the caller context.
        var organizationId = _caller.OrganizationId;
        return _db.Customers.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && !c.IsDeleted);
    }

    /// <summary>
    /// Utc values pass through unchanged and Local values are converted; Unspecified values are
    /// labelled UTC without any shift.
    /// </summary>
    private static DateTime ToUtc(DateTime value) =>
        value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
}
