/*
 * Exposes customer and customer-location operations as MCP tools, keeping each caller inside its
 * own organization. Every public tool first calls RequirePermission, and every write also resolves
 * an acting user whose id is passed to the service for attribution. Reads query
 * ApplicationDbContext directly through ScopedCustomers. Writes build a request object, delegate
 * to ICustomerService, and turn the returned outcome into either a mapped result or an
 * McpException. update_customer reads the current row and merges the passed arguments over it, and
 * the location tools call RequireCustomerAsync before touching any address.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Customers;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Customers: the /api/v1/customers surface - list, get, create, the write variant of the
/// Edit-form save, and the soft delete. Every list filters through the same
/// organization + !IsDeleted scope as the web pages and the v1 controller, so a key can only
/// ever see its own organization's customers.
/// </summary>
[McpServerToolType]
public sealed class CustomerTools
{
    /// <summary>
    /// Used directly only by the read paths (customer lists and lookups, and the location list);
    /// all writes go through _customers instead.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the permission checks, the acting user and the OrganizationId that scopes every
    /// query and service call in this class.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    /// <summary>
    /// Performs every create, update and delete and reports the result as an outcome enum, which
    /// each tool maps to a return value or an McpException.
    /// </summary>
    private readonly ICustomerService _customers;

    public CustomerTools(ApplicationDbContext db, IMcpCallerContext caller, ICustomerService customers)
    {
        _db = db;
        _caller = caller;
        _customers = customers;
    }

    /// <summary>
    /// Builds one IQueryable and adds a Where for each supplied filter, so filters combine with AND
    /// and an omitted one adds nothing; nothing runs against the database until PageAsync, and a
    /// bad enum argument throws before any query executes.
    /// </summary>
    [McpServerTool(Name = "list_customers", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's customers, oldest first, one page at a time. Filters combine with AND. Requires ViewCustomers.")]
    public async Task<McpPage<McpCustomer>> ListCustomers(
        [Description("Optional case-insensitive substring matched against name, company name and e-mail.")] string? search = null,
        [Description("Optional: only active (true) or deactivated (false) customers.")] bool? isActive = null,
        [Description("Optional customer type: EndCustomer, Installer, Distributor or Commercial.")] string? customerType = null,
        [Description("Optional status flag: None, Preferred or Difficult.")] string? status = null,
        [Description("Optional: only customers created or edited at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        [Description("Optional: only customers carrying this tag (exact name, case-insensitive), e.g. Cold Call.")] string? tag = null,
        CancellationToken ct = default)
    {
        // Runs before any query is composed, so the permission gate sits ahead of every filter and
        // the paging call.
        _caller.RequirePermission("ViewCustomers");

        IQueryable<Customer> query = ScopedCustomers();

        // A null, empty or whitespace-only tag adds no filter at all, rather than matching
        // customers with no tags.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            // The argument goes through Tag.Normalize so it can be compared for equality with the
            // stored NormalizedName instead of doing a case-insensitive comparison in the query.
            string normalized = Tag.Normalize(tag);
            // Matches through the CustomerTags join and skips soft-deleted tags, so a customer
            // whose only link to the named tag is a deleted tag is not returned.
            query = query.Where(c => c.CustomerTags.Any(x => x.Tag.NormalizedName == normalized && !x.Tag.IsDeleted));
        }
        // Created-or-edited cut: the last edit time, falling back to the creation time,
        // compared inclusively against a UTC-normalized instant.
        if (updatedSince.HasValue)
        {
            // A Local instant is converted to UTC, while an Unspecified one keeps its clock time
            // and is only relabeled UTC (see ToUtc).
            DateTime since = ToUtc(updatedSince.Value);
            query = query.Where(c => (c.ModifiedDate ?? c.CreatedDate) >= since);
        }
        if (isActive.HasValue)
        {
            // Left out when isActive is null, so active and deactivated customers are both listed
            // by default.
            query = query.Where(c => c.IsActive == isActive.Value);
        }
        if (!string.IsNullOrWhiteSpace(customerType))
        {
            // The value is trimmed before parsing, so " Installer " parses like "Installer"; an
            // unknown name throws and lists every CustomerType name, rather than returning an
            // empty page.
            if (!McpEnum.TryParseName(customerType.Trim(), out CustomerType parsedType))
            {
                throw new McpException("Unknown customerType. Expected one of: " + string.Join(", ", Enum.GetNames<CustomerType>()) + ".");
            }
            query = query.Where(c => c.CustomerType == parsedType);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Same parse-or-throw pattern as customerType, against the CustomerStatus names.
            if (!McpEnum.TryParseName(status.Trim(), out CustomerStatus parsedStatus))
            {
                throw new McpException("Unknown status. Expected one of: " + string.Join(", ", Enum.GetNames<CustomerStatus>()) + ".");
            }
            query = query.Where(c => c.CustomerStatus == parsedStatus);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lower-cased (the term here, the columns in the query) to get a
            // case-insensitive substring match; for example, " ACME " becomes "acme" and matches a
            // company name of "Acme Corp".
            string term = search.Trim().ToLower();
            // CompanyName and Email are null-checked before lower-casing, and Name is not, so a
            // hit on any one of the three columns is enough.
            query = query.Where(c =>
                c.Name.ToLower().Contains(term)
                || (c.CompanyName != null && c.CompanyName.ToLower().Contains(term))
                || (c.Email != null && c.Email.ToLower().Contains(term)));
        }

        // SyncId is the key that the after cursor and the page boundaries are built on; limit and
        // after are passed through unchanged, and McpMappers.Customer shapes each row of the page.
        return await McpPaging.PageAsync(query, after, limit, c => c.SyncId, McpMappers.Customer, ct);
    }

    /// <summary>
    /// A customer from another organization, a soft-deleted one and an unknown id all produce the
    /// same not-found message, because the lookup runs inside ScopedCustomers.
    /// </summary>
    [McpServerTool(Name = "get_customer", ReadOnly = true, OpenWorld = false)]
    [Description("Get one customer. Requires ViewCustomers.")]
    public async Task<McpCustomer> GetCustomer(
        [Description("Customer id from list_customers.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewCustomers");
        // The scoped query already includes tags and lead source, so the mapper has them without a
        // second load.
        Customer? customer = await ScopedCustomers().FirstOrDefaultAsync(c => c.Id == id, ct);
        if (customer is null)
        {
            throw new McpException("The requested customer does not exist.");
        }
        return McpMappers.Customer(customer);
    }

    /// <summary>
    /// Required values are not checked here: the arguments are copied into a SaveCustomerRequest
    /// and the service's validation decides, with its errors returned to the caller as one message.
    /// </summary>
    [McpServerTool(Name = "create_customer", ReadOnly = false, OpenWorld = false)]
    [Description("Create a customer. Requires ManageCustomers. The customer is created active with a zero balance; country defaults to USA; when any of address/city/state/postalCode is given a Primary Address location is created too. Attributed to the API key's creator.")]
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
        [Description("Optional: true enrolls the customer as a member - while active, material and labor lines added to their jobs and estimates get the catalog member price.")] bool? isMember = null,
        [Description("Optional last valid day of the membership, yyyy-MM-dd (e.g. 2027-06-30); omit for no expiry. Used only with isMember=true.")] string? membershipExpiresOn = null,
        [Description("Optional lead source - where the customer came from, e.g. Google or Word of Mouth (matched case-insensitively to the organization's lead sources; an unknown name adds a new one).")] string? leadSource = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        // The resolved user's Id is what the service records as the author of the new customer.
        ApplicationUser actor = await _caller.RequireActorAsync(ct);

        // A null name becomes "" so the service reports it through its validation result.
        // membershipExpiresOn is parsed only when isMember is true; otherwise it is ignored even
        // if malformed. A blank leadSource sends no selection, and any other value is passed to
        // ByName.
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
            IsMember = isMember,
            MembershipExpiresOn = isMember == true ? ParseDate(membershipExpiresOn, nameof(membershipExpiresOn)) : null,
            LeadSource = string.IsNullOrWhiteSpace(leadSource) ? null : LeadSourceSelection.ByName(leadSource),
        };
        // When customerType is omitted the request keeps whatever default SaveCustomerRequest
        // gives it.
        if (!string.IsNullOrWhiteSpace(customerType))
        {
            if (!McpEnum.TryParseName(customerType.Trim(), out CustomerType parsedType))
            {
                throw new McpException("Unknown customerType. Expected one of: " + string.Join(", ", Enum.GetNames<CustomerType>()) + ".");
            }
            request.CustomerType = parsedType;
        }

        // The organization comes from the caller context and not from any argument, so a new
        // customer always lands in the key's own organization.
        CustomerWriteResult result = await _customers.CreateAsync(request, _caller.OrganizationId, actor.Id, ct);
        switch (result.Outcome)
        {
            case CustomerWriteOutcome.Success:
                // The Success branch relies on the service setting Customer; the null-forgiving
                // operator asserts that.
                return McpMappers.Customer(result.Customer!);
            case CustomerWriteOutcome.ValidationFailed:
                // Joins each error as "field: message" with "; " between them; for example, errors
                // (A, x) and (B, y) become "Validation failed: A: x; B: y".
                throw new McpException("Validation failed: " + string.Join("; ", result.ValidationErrors.Select(e => e.field + ": " + e.message)));
            default:
                // Any other outcome prefers the service's own message and falls back to a generic
                // one.
                throw new McpException(result.Message ?? "The customer could not be created.");
        }
    }

    /// <summary>
    /// Works as read, merge, write: the current scoped row supplies every value not passed, the
    /// merged request is sent as a full save, and the read's RowVersion guards against an edit made
    /// in between.
    /// </summary>
    [McpServerTool(Name = "update_customer", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a customer; only the arguments passed change (the tool reads the current customer and sends it back with your changes, so unlike PUT /api/v1/customers/{id} nothing you omit is cleared). Pass an empty string to clear an optional text field (companyName, primaryContact, email, phones, address fields, taxId, warningNotes, notes); name cannot be cleared. isActive=false hides the customer from pickers without deleting it. If someone else edits the customer between the read and the save, the call is refused - read it again and retry. Balances cannot be changed here. Requires ManageCustomers. Attributed to the API key's creator. Returns the customer after the edit.")]
    public async Task<McpCustomer> UpdateCustomer(
        [Description("Customer id from list_customers.")] int customerId,
        [Description("Optional new display name (max 200).")] string? name = null,
        [Description("Optional company name; \"\" clears it.")] string? companyName = null,
        [Description("Optional customer type: EndCustomer, Installer, Distributor or Commercial.")] string? customerType = null,
        [Description("Optional primary contact name; \"\" clears it.")] string? primaryContact = null,
        [Description("Optional e-mail; \"\" clears it.")] string? email = null,
        [Description("Optional phone; \"\" clears it.")] string? phone = null,
        [Description("Optional mobile phone; \"\" clears it.")] string? mobilePhone = null,
        [Description("Optional street address; \"\" clears it.")] string? address = null,
        [Description("Optional second address line; \"\" clears it.")] string? address2 = null,
        [Description("Optional city; \"\" clears it.")] string? city = null,
        [Description("Optional state/region; \"\" clears it.")] string? state = null,
        [Description("Optional postal code; \"\" clears it.")] string? postalCode = null,
        [Description("Optional country; \"\" clears it.")] string? country = null,
        [Description("Optional tax id; \"\" clears it.")] string? taxId = null,
        [Description("Optional: true if the customer is tax exempt.")] bool? isTaxExempt = null,
        [Description("Optional price tier name (e.g. Standard).")] string? priceTier = null,
        [Description("Optional payment terms name (e.g. DueOnReceipt, Net30).")] string? paymentTerms = null,
        [Description("Optional credit limit in the organization's currency (0 = none).")] decimal? creditLimit = null,
        [Description("Optional: false deactivates (hides) the customer, true reactivates it.")] bool? isActive = null,
        [Description("Optional status flag: None, Preferred or Difficult.")] string? status = null,
        [Description("Optional warning shown to staff when the customer is picked (max 1000); \"\" clears it.")] string? warningNotes = null,
        [Description("Optional notes; \"\" clears them.")] string? notes = null,
        [Description("Optional: true makes the customer a member (active members get catalog member prices on lines added from then on; existing lines are never repriced), false ends the membership.")] bool? isMember = null,
        [Description("Optional last valid day of the membership, yyyy-MM-dd (e.g. 2027-06-30); \"\" = no expiry. Omit to keep the current expiry.")] string? membershipExpiresOn = null,
        [Description("Optional comma-separated tag names that REPLACE the customer's tags, e.g. \"VIP, Maintenance Membership\" (unknown names create the tag); \"\" removes all tags; omit to leave them unchanged.")] string? tags = null,
        [Description("Optional lead source name (where the customer came from), e.g. Google; matched case-insensitively, an unknown name adds a new one; \"\" clears it; omit to leave it unchanged.")] string? leadSource = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);

        // `is < 0` is false for null, so an omitted creditLimit passes through; 0 is allowed and
        // means no limit.
        if (creditLimit is < 0)
        {
            throw new McpException("creditLimit cannot be negative.");
        }

        // The same organization + !IsDeleted scope the read side uses, so the current row is
        // the one the merge reads from; a deleted or foreign id is the app's not-found edge.
        Customer current = await ScopedCustomers().FirstOrDefaultAsync(c => c.Id == customerId, ct)
            ?? throw new McpException("The requested customer does not exist.");

        // Each field takes the passed value, or the current one when the argument is null. Text
        // fields go through Merge, so "" clears them, but name uses ?? and an empty name is sent
        // as "" for the service to reject. Enum arguments go through ParseEnum and throw on
        // unknown names. A member with membershipExpiresOn "" gets null from ParseDate, which
        // means no expiry. Tags "VIP, , Repair" become ["VIP", "Repair"], and "" becomes an empty
        // list. An omitted leadSource sends null, while "" is passed to ByName as is.
        var request = new SaveCustomerRequest
        {
            Name = name ?? current.Name,
            CompanyName = Merge(companyName, current.CompanyName),
            CustomerType = customerType is null ? current.CustomerType : ParseEnum<CustomerType>(customerType, nameof(customerType)),
            PrimaryContact = Merge(primaryContact, current.PrimaryContact),
            Email = Merge(email, current.Email),
            Phone = Merge(phone, current.Phone),
            MobilePhone = Merge(mobilePhone, current.MobilePhone),
            Address = Merge(address, current.Address),
            Address2 = Merge(address2, current.Address2),
            City = Merge(city, current.City),
            State = Merge(state, current.State),
            PostalCode = Merge(postalCode, current.PostalCode),
            Country = Merge(country, current.Country),
            TaxId = Merge(taxId, current.TaxId),
            IsTaxExempt = isTaxExempt ?? current.IsTaxExempt,
            PriceTier = priceTier is null ? current.PriceTier : ParseEnum<PriceTier>(priceTier, nameof(priceTier)),
            PaymentTerms = paymentTerms is null ? current.PaymentTerms : ParseEnum<PaymentTerms>(paymentTerms, nameof(paymentTerms)),
            CreditLimit = creditLimit ?? current.CreditLimit,
            IsActive = isActive ?? current.IsActive,
            CustomerStatus = status is null ? current.CustomerStatus : ParseEnum<CustomerStatus>(status, nameof(status)),
            WarningNotes = Merge(warningNotes, current.WarningNotes),
            Notes = Merge(notes, current.Notes),
            IsMember = isMember ?? current.IsMember,
            // Only meaningful with a member: a non-member is sent without an expiry,
            // so a stale date never survives a membership ending.
            MembershipExpiresOn = (isMember ?? current.IsMember)
                ? (membershipExpiresOn is null ? current.MembershipExpiresOn : ParseDate(membershipExpiresOn, nameof(membershipExpiresOn)))
                : null,
            // The MCP optimistic-concurrency shape: re-assert what was read. An empty
            // stored version asserts nothing.
            RowVersion = current.RowVersion is { Length: > 0 } ? current.RowVersion : null,
            // No tags argument leaves the customer's tags untouched; "" removes them all.
            TagNames = tags is null ? null : tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
            LeadSource = leadSource is null ? null : LeadSourceSelection.ByName(leadSource),
        };

        // current was read with AsNoTracking, so it is only a source of values; nothing is written
        // until the service saves the request for customerId.
        CustomerWriteResult result = await _customers.UpdateAsync(customerId, request, _caller.OrganizationId, actor.Id, ct);
        switch (result.Outcome)
        {
            case CustomerWriteOutcome.Success:
                return McpMappers.Customer(result.Customer!);
            // The service can still report NotFound after the scoped read found the row; this maps
            // to the same message the read uses.
            case CustomerWriteOutcome.NotFound:
                throw new McpException("The requested customer does not exist.");
            case CustomerWriteOutcome.ValidationFailed:
                throw new McpException("Validation failed: " + string.Join("; ", result.ValidationErrors.Select(e => e.field + ": " + e.message)));
            // Prefers the service's explanation and falls back to telling the caller to re-read
            // and retry, which matches the RowVersion re-assertion above.
            case CustomerWriteOutcome.ConcurrencyConflict:
                throw new McpException(result.Message ?? "The customer was changed by someone else; read it again and retry.");
            default:
                // Unlike create, the service's message is not used for other outcomes here; the
                // caller always gets this fixed text.
                throw new McpException("The customer could not be saved. Try again.");
        }
    }

    /// <summary>
    /// No RequireCustomerAsync pre-check: the organization id passed to DeleteAsync is what keeps
    /// the delete inside the caller's organization.
    /// </summary>
    [McpServerTool(Name = "delete_customer", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Delete a customer - the same soft delete as the Customers page and DELETE /api/v1/customers/{id}: it disappears from every list and lookup but keeps its history, and a user can restore it from Customers -> Deleted Customers in the app. Refused while the customer still has active jobs (not Completed/Cancelled), unpaid invoices (not Paid/Cancelled) or active sales orders - the message names which; complete or cancel those first. To merely hide a customer from pickers, use update_customer isActive=false instead. Confirm with the user before deleting. Requires ManageCustomers. Attributed to the API key's creator.")]
    public async Task<McpCustomerDeleted> DeleteCustomer(
        [Description("Customer id from list_customers.")] int customerId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);

        CustomerDeleteResult result = await _customers.DeleteAsync(customerId, _caller.OrganizationId, actor.Id, ct);
        switch (result.Outcome)
        {
            // The guard means a Success that comes back without a Customer falls through to the
            // default branch and is reported as a failure.
            case CustomerDeleteOutcome.Success when result.Customer is not null:
                return new McpCustomerDeleted(result.Customer.Id, result.Message);
            case CustomerDeleteOutcome.NotFound:
                throw new McpException("The requested customer does not exist.");
            case CustomerDeleteOutcome.InUse:
                // The service's message is expected to name the blocking records; the fallback
                // only lists the kinds of records that can block a delete.
                throw new McpException(result.Message ?? "Open jobs, invoices or sales orders still reference this customer.");
            default:
                throw new McpException("The customer could not be deleted. Try again.");
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace, which the callers treat as no expiry. Otherwise
    /// the trimmed text must match yyyy-MM-dd exactly under the invariant culture, so "2027-6-30"
    /// or a value with a time part throws with the argument's name. The result has Unspecified
    /// kind.
    /// </summary>
    private static DateTime? ParseDate(string? value, string argument)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
        {
            throw new McpException(argument + " must be a yyyy-MM-dd date, e.g. 2027-06-30.");
        }
        // Exact parsing of a date-only pattern already yields midnight, so .Date only makes the
        // date-only intent explicit.
        return date.Date;
    }

    // Null = leave unchanged; "" = clear the field; otherwise the new value.
    private static string? Merge(string? passed, string? current)
        => passed is null ? current : (passed.Length == 0 ? null : passed);

    /// <summary>
    /// Shared parse-or-throw for update_customer's enum arguments; the error names the argument, so
    /// an unknown priceTier "xyz" reports "Unknown priceTier. Expected one of: ..." followed by
    /// every PriceTier name.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string value, string argument) where TEnum : struct, Enum
    {
        if (!McpEnum.TryParseName(value.Trim(), out TEnum parsed))
        {
            throw new McpException("Unknown " + argument + ". Expected one of: " + string.Join(", ", Enum.GetNames<TEnum>()) + ".");
        }
        return parsed;
    }

    /// <summary>
    /// Locations belong to a customer, so the customer's scope is checked first and then the
    /// addresses are paged by SyncId, like list_customers.
    /// </summary>
    [McpServerTool(Name = "list_customer_locations", ReadOnly = true, OpenWorld = false)]
    [Description("List one customer's locations (job sites / addresses), one page at a time. A job's site is one of these. Requires ViewCustomers.")]
    public async Task<McpPage<McpCustomerLocation>> ListCustomerLocations(
        [Description("Customer id from list_customers.")] int customerId,
        [Description("Optional: only active (true) or retired (false) locations.")] bool? isActive = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewCustomers");
        // CustomerAddresses carries no organization filter in the query below, so this scoped
        // existence check is what keeps another organization's or a deleted customer's locations
        // out.
        await RequireCustomerAsync(customerId, ct);

        IQueryable<CustomerAddress> query = _db.CustomerAddresses.AsNoTracking().Where(a => a.CustomerId == customerId);
        // isActive null lists both active and retired locations.
        if (isActive.HasValue)
        {
            query = query.Where(a => a.IsActive == isActive.Value);
        }

        return await McpPaging.PageAsync(query, after, limit, a => a.SyncId, McpMappers.CustomerLocation, ct);
    }

    /// <summary>
    /// Required arguments that arrive null become "", so the service's validation reports them
    /// field by field instead of the tool failing earlier.
    /// </summary>
    [McpServerTool(Name = "create_customer_location", ReadOnly = false, OpenWorld = false)]
    [Description("Add a location (job site / address) to a customer, with the same rules as the app's Add Address form: name, address, city, state and postalCode are required; isMailingAddress=true moves the mailing flag here from the customer's other locations, and a customer's first location is always the mailing address. Requires ManageCustomers.")]
    public async Task<McpCustomerLocation> CreateCustomerLocation(
        [Description("Customer id from list_customers.")] int customerId,
        [Description("Label for the location, e.g. \"Rental Property 1\" (max 100).")] string name,
        [Description("Street address line 1 (max 200).")] string address,
        [Description("City (max 100).")] string city,
        [Description("State / province (max 50).")] string state,
        [Description("ZIP / postal code (max 20).")] string postalCode,
        [Description("Optional street address line 2 (max 200).")] string? address2 = null,
        [Description("Optional country (max 100).")] string? country = null,
        [Description("Optional: true to make this the customer's mailing address.")] bool? isMailingAddress = null,
        [Description("Optional site notes such as gate codes (max 500).")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);
        // Checked after the permission and actor steps and before the request is built, so an
        // out-of-scope customer fails with the customer not-found message.
        await RequireCustomerAsync(customerId, ct);

        var request = new CustomerAddressWriteRequest
        {
            Name = name ?? string.Empty,
            Address = address ?? string.Empty,
            Address2 = address2,
            City = city ?? string.Empty,
            State = state ?? string.Empty,
            PostalCode = postalCode ?? string.Empty,
            Country = country,
            IsMailingAddress = isMailingAddress,
            Notes = notes,
        };
        // LocationResult either maps the created address or throws with the text from
        // LocationFailure.
        return LocationResult(await _customers.CreateAddressAsync(customerId, request, _caller.OrganizationId, actor.Id, ct));
    }

    /// <summary>
    /// Unlike update_customer, no current row is read here: nulls are sent as they are, and the
    /// service decides what an omitted or empty argument means.
    /// </summary>
    [McpServerTool(Name = "update_customer_location", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a customer location; only the arguments given change. An empty string clears an optional field (address2, country, notes); name, address, city, state and postalCode cannot be cleared. isMailingAddress=true unmarks the customer's other locations; isActive=false retires the location, true restores it. Requires ManageCustomers.")]
    public async Task<McpCustomerLocation> UpdateCustomerLocation(
        [Description("Customer id the location belongs to.")] int customerId,
        [Description("Location id from list_customer_locations.")] int locationId,
        [Description("Optional new label.")] string? name = null,
        [Description("Optional new street address line 1.")] string? address = null,
        [Description("Optional new address line 2; \"\" clears it.")] string? address2 = null,
        [Description("Optional new city.")] string? city = null,
        [Description("Optional new state / province.")] string? state = null,
        [Description("Optional new ZIP / postal code.")] string? postalCode = null,
        [Description("Optional new country; \"\" clears it.")] string? country = null,
        [Description("Optional: true to make this the mailing address, false to unmark it.")] bool? isMailingAddress = null,
        [Description("Optional: false retires the location, true restores it.")] bool? isActive = null,
        [Description("Optional new notes; \"\" clears them.")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);
        // Confirms the customer first; customerId is then also passed to UpdateAddressAsync along
        // with locationId.
        await RequireCustomerAsync(customerId, ct);

        var request = new CustomerAddressWriteRequest
        {
            Name = name,
            Address = address,
            Address2 = address2,
            City = city,
            State = state,
            PostalCode = postalCode,
            Country = country,
            IsMailingAddress = isMailingAddress,
            IsActive = isActive,
            Notes = notes,
        };
        // Shares LocationResult with create, so both tools report failures with the same wording.
        return LocationResult(await _customers.UpdateAddressAsync(locationId, request, _caller.OrganizationId, actor.Id, customerId, ct));
    }

    [McpServerTool(Name = "delete_customer_location", ReadOnly = false, OpenWorld = false)]
    [Description("Retire (delete) a customer location the way the app does: it is deactivated, not erased, so it stays on history and leaves the pickers (restore with update_customer_location isActive=true). Refused while any job references the location. Requires ManageCustomers.")]
    public async Task<string> DeleteCustomerLocation(
        [Description("Customer id the location belongs to.")] int customerId,
        [Description("Location id from list_customer_locations.")] int locationId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageCustomers");
        ApplicationUser actor = await _caller.RequireActorAsync(ct);
        // Same customer scope check as the other location tools, before the service is asked to
        // retire the address.
        await RequireCustomerAsync(customerId, ct);

        CustomerAddressWriteResult result = await _customers.DeleteAddressAsync(locationId, _caller.OrganizationId, actor.Id, customerId, ct);
        // Uses LocationFailure directly rather than LocationResult because success returns a
        // message, not a mapped location.
        if (!result.Succeeded)
        {
            throw new McpException(LocationFailure(result));
        }
        // Prefers the service's message and falls back to a fixed confirmation.
        return result.Message ?? "Location retired.";
    }

    /// <summary>
    /// Existence-only check inside ScopedCustomers. It throws the same not-found message as
    /// get_customer, so a foreign, deleted or unknown id cannot be told apart.
    /// </summary>
    private async Task RequireCustomerAsync(int customerId, CancellationToken ct)
    {
        if (!await ScopedCustomers().AnyAsync(c => c.Id == customerId, ct))
        {
            throw new McpException("The requested customer does not exist.");
        }
    }

    /// <summary>
    /// On success the service is expected to set Address; the null-forgiving operator asserts that
    /// before mapping.
    /// </summary>
    private static McpCustomerLocation LocationResult(CustomerAddressWriteResult result)
    {
        if (!result.Succeeded)
        {
            throw new McpException(LocationFailure(result));
        }
        return McpMappers.CustomerLocation(result.Address!);
    }

    /// <summary>
    /// NotFound gets fixed text, ValidationFailed joins the errors like the customer tools do, and
    /// every other outcome uses the service's message or a generic fallback.
    /// </summary>
    private static string LocationFailure(CustomerAddressWriteResult result) => result.Outcome switch
    {
        CustomerAddressWriteOutcome.NotFound => "The requested customer location does not exist.",
        CustomerAddressWriteOutcome.ValidationFailed => "Validation failed: " + string.Join("; ", result.ValidationErrors.Select(e => e.field + ": " + e.message)),
        _ => result.Message ?? "The location could not be saved.",
    };

    /// <summary>
    /// The one customer scope behind list, get, the update read and RequireCustomerAsync. It
    /// filters on organization and !IsDeleted, loads tags (with their Tag) and lead source for the
    /// mappers, and reads without change tracking.
    /// </summary>
    private IQueryable<Customer> ScopedCustomers()
    {
        // Read into a local so the query captures a plain int value rather than a reference to the
        // caller context.
        int organizationId = _caller.OrganizationId;
        return _db.Customers
            .Include(c => c.CustomerTags).ThenInclude(t => t.Tag)
            .Include(c => c.LeadSource)
            .AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && !c.IsDeleted);
    }

    /// <summary>
    /// Utc values pass through and Local values are converted. Unspecified values are labeled UTC
    /// with no shift, so a Kind-less timestamp is read as already being UTC clock time.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
