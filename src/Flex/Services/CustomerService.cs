/*
 * Creates, updates and soft-deletes customers and their address book rows for one organization,
 * returning result objects rather than throwing for expected failures. Every public write first
 * resolves the acting user, then loads the customer scoped to the organization, validates the
 * request, applies changes to tracked entities, and commits with a single SaveChangesAsync. The
 * customer's flat address columns and its address rows are kept consistent: an explicit address
 * list is applied by ApplyAddressRows, otherwise SyncPrimaryFromFlat mirrors flat-column edits
 * into the primary row. Primary selection is always delegated to CustomerPrimaryAddress.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Customers;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Default <see cref="ICustomerService"/>: resolves the acting user, validates, normalizes
/// to UTC, persists, and classifies concurrency conflicts. No <c>User.Identity</c> or web types.
/// </summary>
public class CustomerService : ICustomerService
{
    /// <summary>Client-facing copy for an optimistic-concurrency conflict.</summary>
    public const string ConcurrencyMessage =
        "The customer was modified by another user. Please reload and try again.";

    /// <summary>
    /// Success messages returned in the Ok results of the single-address create, update and delete
    /// methods below.
    /// </summary>
    public const string AddressCreatedMessage = "Address added successfully!";
    public const string AddressUpdatedMessage = "Address updated successfully!";
    public const string AddressRemovedMessage = "Address removed. It will no longer appear in address pickers.";

    /// <summary>
    /// One context per service instance; every method commits through it, so all changes staged in
    /// one call are saved together.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<CustomerService> _logger;
    /// <summary>
    /// Optional; when null, CreateAsync skips the customer.created notification and nothing else
    /// changes.
    /// </summary>
    private readonly IWebhookEmitter? _webhooks;

    public CustomerService(ApplicationDbContext context, ILogger<CustomerService> logger, IWebhookEmitter? webhooks = null)
    {
        _context = context;
        _logger = logger;
        _webhooks = webhooks;
    }

    /// <summary>
    /// Returns a failed result for validation, lead-source and save errors, but a missing actor
    /// user surfaces as the InvalidOperationException thrown by RequireUserAsync.
    /// </summary>
    public async Task<CustomerWriteResult> CreateAsync(
        SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default)
    {
        var user = await RequireUserAsync(actorUserId);

        // Optional multi-address rows take over validation + persistence; a null list keeps the
        // single flat-address behaviour (and its synced primary row) byte-for-byte as before.
        var validation = Validate(request) ?? ValidateAddressRows(request.Addresses, existing: null);
        // Because of the ?? above, address rows are checked only when the data-annotation pass
        // succeeds, so one response never mixes both kinds of error. With no existing customer,
        // any row carrying an Id above zero is rejected, so every row here is new.
        if (validation != null)
            return validation;

        // The customer starts with a zero balance and active; a request PriceTier of 0 becomes
        // Standard, and MembershipExpiresOn is kept only when IsMember was supplied.
        var customer = new Customer
        {
            OrganizationId = orgId,
            CreatedBy = user.Email,
            Name = request.Name,
            CompanyName = request.CompanyName,
            CustomerType = request.CustomerType,
            PrimaryContact = request.PrimaryContact,
            Email = request.Email,
            Phone = request.Phone,
            MobilePhone = request.MobilePhone,
            Address = request.Address,
            Address2 = request.Address2,
            City = request.City,
            State = request.State,
            PostalCode = request.PostalCode,
            Country = request.Country ?? "USA",  // preserve the default when not supplied
            TaxId = request.TaxId,
            IsTaxExempt = request.IsTaxExempt,
            IsMember = request.IsMember ?? false,  // null → not a member (matches column default)
            MembershipExpiresOn = request.IsMember.HasValue
                ? request.MembershipExpiresOn?.Date  // normalize to plain calendar date; null = no expiry
                : null,
            PriceTier = request.PriceTier == 0 ? PriceTier.Standard : request.PriceTier, // default to Standard, else keep the chosen tier
            PaymentTerms = request.PaymentTerms,
            CreditLimit = request.CreditLimit,
            CurrentBalance = 0m,
            IsActive = true,
            CustomerStatus = request.CustomerStatus,
            WarningNotes = request.WarningNotes,
            Notes = request.Notes,
            RowVersion = BitConverter.GetBytes(0)  // placeholder; the db trigger re-stamps it
        };

        // Even an empty list takes this branch and suppresses the synthesized primary. The else
        // branch needs street, city, state or postal code; a request with only Address2 or Country
        // creates no address row.
        if (request.Addresses != null)
        {
            // Explicit rows (each with its own type + flags) replace the synthesized primary.
            ApplyAddressRows(customer, request.Addresses, user.Email);
        }
        else if (!string.IsNullOrWhiteSpace(request.Address)
                 || !string.IsNullOrWhiteSpace(request.City)
                 || !string.IsNullOrWhiteSpace(request.State)
                 || !string.IsNullOrWhiteSpace(request.PostalCode))
        {
            // Create the matching address book entry so the classic string columns and the
            // bookable address stay the same address. "Primary Address" is the same name the
            // edit form uses, so identical content detected after a future edit still dedupes
            // against this row.
            customer.Addresses.Add(new CustomerAddress
            {
                Name = "Primary Address",
                Address = request.Address,
                Address2 = request.Address2,
                City = request.City,
                State = request.State,
                PostalCode = request.PostalCode,
                Country = customer.Country,
                IsPrimary = true,
                IsMailingAddress = true,
                IsActive = true,
                CreatedBy = user.Email,
                RowVersion = BitConverter.GetBytes(0),
            });
        }

        // An inline lead source ("Campaign: Spring Networking") can create the DB row on the
        // spot. The explicit actor keeps that create's audit stamps attributed and is validated
        // non-null by RequireUserAsync above.
        if (request.LeadSource != null)
        {
            // Resolution runs before the customer is added to the context, so a failure returns
            // early with no customer staged.
            var leadSource = await LeadSourceService.ResolveAsync(
                _context,
                orgId,
                request.LeadSource,
                currentSourceId: null,
                allowCreate: true,
                actorEmail: user.Email,
                ct: ct);
            // Failure becomes a ValidationFailed result keyed to LeadSourceId.
            if (!leadSource.Succeeded)
                return LeadSourceInvalid(leadSource);

            LeadSourceService.SetOnCustomer(customer, leadSource.Source);
        }

        // Adding the customer tracks its whole graph, so the address rows in customer.Addresses
        // are inserted by the same save.
        _context.Customers.Add(customer);

        // Tags ride the same SaveChanges — the Customer, any inline-created Tag, and the
        // CustomerTag joins commit together or not at all.
        if (request.TagNames != null)
        {
            await TagService.ApplyCustomerTagsAsync(
                _context,
                customer,
                request.TagNames,
                allowCreate: true,
                actorEmail: user.Email,
                ct: ct);
        }

        try
        {
            // Only DbUpdateException is turned into a result; cancellation and other exceptions
            // propagate to the caller.
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to create customer {Name} in organization {OrganizationId}",
                request.Name, orgId);
            return CustomerWriteResult.Fail(
                CustomerWriteOutcome.SaveFailed, "The customer could not be saved.", ex);
        }

        // Webhook emission happens only after the save commits.
        if (_webhooks != null)
        {
            // customer.Id is read here after the save has filled in the database-generated key.
            await _webhooks.EmitAsync(customer.OrganizationId, "customer.created", new CustomerWebhookData
            {
                Id = customer.Id,
                Name = customer.Name,
                Email = customer.Email,
                CustomerType = customer.CustomerType.ToString(),
            }, ct);
        }

        return CustomerWriteResult.Ok(customer);
    }

    /// <summary>
    /// Unlike CreateAsync, flat fields are copied from the request as given, so the caller must
    /// send the full customer, not a partial body.
    /// </summary>
    public async Task<CustomerWriteResult> UpdateAsync(
        int customerId, SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default)
    {
        var user = await RequireUserAsync(actorUserId);

        // Addresses, tags and lead source are loaded because address syncing, tag replacement and
        // lead-source comparison all work on these tracked collections; soft-deleted customers and
        // other organizations' customers are not found.
        var customer = await _context.Customers
            .Include(c => c.Addresses)
            .Include(c => c.CustomerTags).ThenInclude(t => t.Tag)
            .Include(c => c.LeadSource)
            .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == orgId && !c.IsDeleted, ct);

        if (customer == null)
            return CustomerWriteResult.Fail(CustomerWriteOutcome.NotFound);

        // Passing the loaded customer lets ValidateAddressRows reject row Ids that belong to some
        // other customer.
        var validation = Validate(request) ?? ValidateAddressRows(request.Addresses, customer);
        if (validation != null)
            return validation;

        // Validate the lead source first and persist it through the concurrency-token assignment
        // below. A relationship change alone can advance Customer.RowVersion in the database and
        // would otherwise make correct edits that left the original token untouched look stale.
        LeadSourceResolution? leadSourceResolution = null;
        if (request.LeadSource != null)
        {
            leadSourceResolution = await LeadSourceService.ResolveAsync(
                _context,
                orgId,
                request.LeadSource,
                customer.LeadSourceId,
                allowCreate: true,
                actorEmail: user.Email,
                ct: ct);
            if (!leadSourceResolution.Succeeded)
                return LeadSourceInvalid(leadSourceResolution);
        }

        // Must be captured before the assignments below. Taken afterwards it would equal the new
        // values, and SyncPrimaryFromFlat would see no change and never mirror the edit.
        var previous = FlatAddress.Of(customer);

        customer.Name = request.Name;
        customer.CompanyName = request.CompanyName;
        customer.CustomerType = request.CustomerType;
        customer.PrimaryContact = request.PrimaryContact;
        customer.Email = request.Email;
        customer.Phone = request.Phone;
        customer.MobilePhone = request.MobilePhone;
        customer.Address = request.Address;
        customer.Address2 = request.Address2;
        customer.City = request.City;
        customer.State = request.State;
        customer.PostalCode = request.PostalCode;
        customer.Country = request.Country;
        customer.TaxId = request.TaxId;
        customer.PriceTier = request.PriceTier;
        customer.PaymentTerms = request.PaymentTerms;
        customer.CreditLimit = request.CreditLimit;
        customer.IsActive = request.IsActive;
        customer.CustomerStatus = request.CustomerStatus;
        customer.IsTaxExempt = request.IsTaxExempt;
        // Only touch membership when the caller actually supplied a value. Null means
        // "unspecified" and leaves the existing membership untouched rather than silently
        // weakening or clearing it on a normal edit.
        if (request.IsMember.HasValue)
        {
            customer.IsMember = request.IsMember.Value;
            customer.MembershipExpiresOn = request.MembershipExpiresOn?.Date;
        }
        customer.WarningNotes = request.WarningNotes;
        customer.Notes = request.Notes;
        customer.ModifiedBy = user.Email;

        if (leadSourceResolution != null)
            LeadSourceService.SetOnCustomer(customer, leadSourceResolution.Source);

        // A supplied list, even an empty one, becomes the full address book; without one, only a
        // change to the flat columns touches the primary row.
        if (request.Addresses != null)
        {
            ApplyAddressRows(customer, request.Addresses, user.Email);
        }
        else
        {
            SyncPrimaryFromFlat(customer, previous, user.Email);
        }

        if (request.TagNames != null)
        {
            await TagService.ApplyCustomerTagsAsync(
                _context,
                customer,
                request.TagNames,
                allowCreate: true,
                actorEmail: user.Email,
                ct: ct);
        }

        // Optimistic concurrency: a non-null expected RowVersion makes EF emit
        // "WHERE ... AND [RowVersion] = @p". The db trigger re-stamps RowVersion on any real
        // update, so a stale token matches zero rows → DbUpdateConcurrencyException.
        if (request.RowVersion != null)
        {
            // When the caller sends no RowVersion, EF checks against the value loaded earlier in
            // this call, which only catches changes made between that load and this save.
            _context.Entry(customer).OriginalValues["RowVersion"] = request.RowVersion;
        }

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // This query has no IsDeleted filter, so a customer soft-deleted by someone else in
            // the meantime still counts as existing and is reported as a conflict.
            var stillExists = await _context.Customers
                .AnyAsync(c => c.Id == customerId && c.OrganizationId == orgId, ct);

            return stillExists
                ? CustomerWriteResult.Fail(CustomerWriteOutcome.ConcurrencyConflict, ConcurrencyMessage)
                : CustomerWriteResult.Fail(CustomerWriteOutcome.NotFound);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to update customer {CustomerId} in organization {OrganizationId}",
                customerId, orgId);
            return CustomerWriteResult.Fail(
                CustomerWriteOutcome.SaveFailed, "The customer could not be saved.", ex);
        }

        return CustomerWriteResult.Ok(customer);
    }

    /// <summary>
    /// Returns BlockedBy with every open dependency at once instead of stopping at the first one
    /// found.
    /// </summary>
    public async Task<CustomerDeleteResult> DeleteAsync(
        int customerId, int orgId, string actorUserId, CancellationToken ct = default)
    {
        var user = await RequireUserAsync(actorUserId);

        var customer = await _context.Customers
            .Include(c => c.Jobs)
            .Include(c => c.Invoices)
            .Include(c => c.SalesOrders)
            .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == orgId && !c.IsDeleted, ct);

        if (customer == null)
            return CustomerDeleteResult.Fail(CustomerDeleteOutcome.NotFound);

        // Uninvoiced "on account" orders are work the org still owes for; a fully-paid order
        // counts as settled, so cash-and-carry history does not itself block the delete.
        var blockingReasons = new List<string>();

        // Jobs block unless Completed or Cancelled, and invoices unless Paid or Cancelled; Jobs,
        // Invoices and SalesOrders are all loaded in the query above for these checks.
        if (customer.Jobs.Any(j => j.Status != JobStatus.Completed && j.Status != JobStatus.Cancelled))
            blockingReasons.Add("active jobs");

        if (customer.Invoices.Any(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Cancelled))
            blockingReasons.Add("unpaid invoices");

        // A sales order blocks only when all three tests hold. Status "Open" with PaymentStatus
        // "Unpaid" blocks; "Open" with "Paid" does not; "Complete" never does.
        if (customer.SalesOrders.Any(so => so.Status != "Complete" && so.Status != "Cancelled" && so.PaymentStatus != "Paid"))
            blockingReasons.Add("active sales orders");

        if (blockingReasons.Count > 0)
        {
            // The reasons are joined into the message, e.g. "Cannot delete customer with active
            // jobs, unpaid invoices. Please complete or cancel these items first."
            return CustomerDeleteResult.BlockedBy(
                customer,
                blockingReasons,
                $"Cannot delete customer with {string.Join(", ", blockingReasons)}. Please complete or cancel these items first.");
        }

        // Soft delete to preserve history
        customer.IsDeleted = true;
        // Stored as UTC like the other server-side timestamps in this service.
        customer.DeletedDate = DateTime.UtcNow;
        customer.DeletedBy = user.Email;

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to delete customer {CustomerId} in organization {OrganizationId}",
                customerId, orgId);
            return CustomerDeleteResult.Fail(CustomerDeleteOutcome.SaveFailed, $"Error deleting customer: {ex.Message}", ex);
        }

        // Logged only after the save succeeded; a failed save returns above and never reaches this
        // line.
        _logger.LogInformation("Customer {CustomerId} ({Name}) soft-deleted by {User}",
            customer.Id, customer.Name, user.Email);

        return CustomerDeleteResult.Ok(customer, $"Customer '{customer.Name}' has been deleted successfully.");
    }

    /// <summary>
    /// Exceptions from the final save are not caught here and reach the caller.
    /// </summary>
    public async Task<CustomerAddressWriteResult> CreateAddressAsync(
        int customerId, CustomerAddressWriteRequest request, int orgId, string actorUserId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = await RequireUserAsync(actorUserId);

        // Scoped by organization only; this query does not check IsDeleted.
        var customer = await _context.Customers
            .Include(c => c.Addresses)
            .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == orgId, ct);
        if (customer == null)
            return CustomerAddressWriteResult.Fail(CustomerAddressWriteOutcome.NotFound);

        // creating: true makes every required field mandatory, so a null name or street is an
        // error here.
        var validation = ValidateAddress(request, creating: true);
        if (validation != null)
            return validation;

        // Clears the flag on every existing row, inactive ones included, so only the new row can
        // end up as the mailing address.
        if (request.IsMailingAddress == true)
        {
            foreach (var a in customer.Addresses)
                a.IsMailingAddress = false;
        }

        // A customer with no SyncId yet leaves CustomerSyncId null. The first address a customer
        // ever gets, active or not, is always made the mailing address.
        var address = new CustomerAddress
        {
            CustomerId = customer.Id,
            CustomerSyncId = customer.SyncId == Guid.Empty ? null : customer.SyncId,
            Name = request.Name,
            Address = Blank(request.Address),
            Address2 = Blank(request.Address2),
            City = Blank(request.City),
            State = Blank(request.State),
            PostalCode = Blank(request.PostalCode),
            Country = Blank(request.Country),
            IsMailingAddress = request.IsMailingAddress == true
                || !customer.Addresses.Any(),
            IsActive = request.IsActive ?? true,
            Notes = Blank(request.Notes),
            CreatedBy = user.Email,
            Customer = customer,
            RowVersion = BitConverter.GetBytes(0),
        };

        // An inactive new row never becomes primary. An active one does when asked, or when no
        // active row is primary; e.g. two active rows with neither primary make the new row
        // primary even with IsPrimary null.
        var existingActive = customer.Addresses.Where(a => a.IsActive).ToList();
        if (address.IsActive
            && (request.IsPrimary == true || existingActive.All(a => !a.IsPrimary)))
        {
            CustomerPrimaryAddress.SetPrimary(
                customer,
                existingActive.Append(address),
                address);
        }

        _context.Add(address);
        await _context.SaveChangesAsync(ct);
        return CustomerAddressWriteResult.Ok(address, AddressCreatedMessage);
    }

    /// <summary>
    /// customerId, when given, further limits the lookup so an address id from another customer
    /// returns NotFound.
    /// </summary>
    public async Task<CustomerAddressWriteResult> UpdateAddressAsync(
        int addressId, CustomerAddressWriteRequest request, int orgId, string actorUserId,
        int? customerId = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var user = await RequireUserAsync(actorUserId);

        var address = await _context.CustomerAddresses
            .Include(a => a.Customer).ThenInclude(c => c.Addresses)
            .FirstOrDefaultAsync(a => a.Id == addressId
                                      && a.Customer.OrganizationId == orgId
                                      && (customerId == null || a.CustomerId == customerId), ct);
        if (address == null)
            return CustomerAddressWriteResult.Fail(CustomerAddressWriteOutcome.NotFound);

        // creating: false validates only the fields present, matching the null-means-unchanged
        // updates below.
        var validation = ValidateAddress(request, creating: false);
        if (validation != null)
            return validation;

        // Siblings are cleared only when the row is switched on and was not already the mailing
        // row, so re-sending true changes nothing else.
        if (request.IsMailingAddress == true && !address.IsMailingAddress)
        {
            foreach (var a in address.Customer.Addresses.Where(a => a.Id != addressId))
                a.IsMailingAddress = false;
        }

        // Blank turns whitespace into null, but required fields sent as whitespace fail validation
        // first, so only Address2, Country and Notes can be cleared this way.
        if (request.Name != null) address.Name = request.Name;
        if (request.Address != null) address.Address = Blank(request.Address);
        if (request.Address2 != null) address.Address2 = Blank(request.Address2);
        if (request.City != null) address.City = Blank(request.City);
        if (request.State != null) address.State = Blank(request.State);
        if (request.PostalCode != null) address.PostalCode = Blank(request.PostalCode);
        if (request.Country != null) address.Country = Blank(request.Country);
        if (request.IsMailingAddress.HasValue) address.IsMailingAddress = request.IsMailingAddress.Value;
        if (request.IsActive.HasValue) address.IsActive = request.IsActive.Value;
        if (request.Notes != null) address.Notes = Blank(request.Notes);

        address.ModifiedBy = user.Email;

        var customer = address.Customer;
        // Computed after IsActive was applied above, so it reflects this request's deactivation.
        var activeOthers = customer.Addresses.Where(a => a.IsActive && a.Id != address.Id).ToList();
        // A deactivated primary is demoted and Choose picks a successor from the remaining active
        // rows. An active row is (re)asserted as primary when asked, when already primary, or when
        // no other active row is; IsPrimary false alone never demotes the current primary.
        if (!address.IsActive)
        {
            if (address.IsPrimary)
            {
                address.IsPrimary = false;
                CustomerPrimaryAddress.SetPrimary(
                    customer,
                    activeOthers,
                    CustomerPrimaryAddress.Choose(customer, activeOthers));
            }
        }
        else if (request.IsPrimary == true || address.IsPrimary
            || activeOthers.All(a => !a.IsPrimary))
        {
            CustomerPrimaryAddress.SetPrimary(
                customer,
                activeOthers.Append(address),
                address);
        }

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // A concurrency failure on a row that has since vanished is reported as NotFound
            // instead of a conflict.
            var stillExists = await _context.CustomerAddresses
                .AnyAsync(a => a.Id == addressId, ct);
            return stillExists
                ? CustomerAddressWriteResult.Fail(
                    CustomerAddressWriteOutcome.ConcurrencyConflict,
                    "The address was modified by another user. Reload and try again.",
                    ex)
                : CustomerAddressWriteResult.Fail(CustomerAddressWriteOutcome.NotFound);
        }

        return CustomerAddressWriteResult.Ok(address, AddressUpdatedMessage);
    }

    /// <summary>
    /// Deletion is a soft deactivation; the row stays in the database.
    /// </summary>
    public async Task<CustomerAddressWriteResult> DeleteAddressAsync(
        int addressId, int orgId, string actorUserId, int? customerId = null,
        CancellationToken ct = default)
    {
        var user = await RequireUserAsync(actorUserId);

        var address = await _context.CustomerAddresses
            .Include(a => a.Customer).ThenInclude(c => c.Addresses)
            .FirstOrDefaultAsync(a => a.Id == addressId
                                      && a.Customer.OrganizationId == orgId
                                      && (customerId == null || a.CustomerId == customerId), ct);
        if (address == null)
            return CustomerAddressWriteResult.Fail(CustomerAddressWriteOutcome.NotFound);

        // Any job referencing the address blocks removal, whatever the job's status; the result
        // carries the count and nothing is modified.
        var jobCount = await _context.Jobs.CountAsync(j => j.CustomerAddressId == addressId, ct);
        if (jobCount > 0)
        {
            return new CustomerAddressWriteResult
            {
                Outcome = CustomerAddressWriteOutcome.InUse,
                Address = address,
                JobCount = jobCount,
                Message = $"Cannot delete this address because it is referenced by {jobCount} job(s).",
            };
        }

        // ModifiedDate is stamped explicitly on this path; the other address writes set only
        // ModifiedBy.
        address.IsActive = false;
        address.ModifiedDate = DateTime.UtcNow;
        address.ModifiedBy = user.Email;

        // The primary is handed to a row chosen from the remaining active rows, so deleting the
        // primary does not leave the customer without one while others exist.
        if (address.IsPrimary)
        {
            address.IsPrimary = false;
            var remainingActive = address.Customer.Addresses
                .Where(a => a.IsActive && a.Id != address.Id).ToList();
            CustomerPrimaryAddress.SetPrimary(
                address.Customer,
                remainingActive,
                CustomerPrimaryAddress.Choose(address.Customer, remainingActive));
        }

        await _context.SaveChangesAsync(ct);
        return CustomerAddressWriteResult.Ok(address, AddressRemovedMessage);
    }

    /// <summary>
    /// Returns whitespace-only input as null and any other value unchanged, without trimming: "   "
    /// becomes null, " Main St " stays as is.
    /// </summary>
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Unlike RequireUserAsync, a missing actor is tolerated here and a null email is passed on.
    /// </summary>
    public async Task EnsurePrimaryAddressAsync(
        int customerId, int orgId, string actorUserId, CancellationToken ct = default)
    {
        var actor = await _context.Users.FindAsync([actorUserId], ct);
        await CustomerPrimaryAddress.EnsureAsync(
            _context, customerId, orgId, actor?.Email, ct);
    }

    // -------------------------------------------------------------------------
    // Primary address sync — keeps the active primary address in step with
    // Customer's classic string columns. The edit forms and many reports still
    // read/write those flat columns; the address book is a superset of them.
    // Detection is compare-against-old-flat, scoped to the primary row, never
    // first-active-row.
    // -------------------------------------------------------------------------

    private static void SyncPrimaryFromFlat(Customer customer, FlatAddress oldFlat, string actorEmail)
    {
        // FlatAddress compares Blank-normalized values, so null, "" and "  " count as equal.
        // IsBlank ignores Country, so a request that clears every other field and leaves only
        // Country is treated as blank and mirrored nowhere.
        var flat = FlatAddress.Of(customer);
        if (flat == oldFlat || flat.IsBlank)
            return;  // unchanged, or blanked out entirely — nothing to mirror

        // Only active rows take part; the existing primary among them is the row that gets
        // updated.
        var activeRows = customer.Addresses.Where(a => a.IsActive).ToList();
        var linked = activeRows.FirstOrDefault(a => a.IsPrimary);
        // Without a primary marker, recover only the row matching the *old* flat columns and
        // convert it in place; every other row stays a secondary row.
        if (linked == null && activeRows.Count > 0 && oldFlat.Address != null)
        {
            // A throwaway Customer, never added to the context, carrying the old street, city and
            // postal code for MatchesFlat to compare against.
            var priorFlat = new Customer
            {
                Address = oldFlat.Address,
                City = oldFlat.City,
                PostalCode = oldFlat.PostalCode,
            };
            linked = activeRows.FirstOrDefault(a => CustomerPrimaryAddress.MatchesFlat(priorFlat, a));
        }

        // The matched row takes the new values; its Country is kept when the new flat country is
        // blank.
        if (linked != null)
        {
            linked.Address = flat.Address;
            linked.Address2 = flat.Address2;
            linked.City = flat.City;
            linked.State = flat.State;
            linked.PostalCode = flat.PostalCode;
            if (flat.Country != null)
                linked.Country = flat.Country;
            // IsMailingAddress stays as it is.
            linked.ModifiedBy = actorEmail;
        }
        else
        {
            // A new row becomes the mailing address only if no active row already is.
            linked = new CustomerAddress
            {
                Name = "Primary Address",
                Address = flat.Address,
                Address2 = flat.Address2,
                City = flat.City,
                State = flat.State,
                PostalCode = flat.PostalCode,
                Country = flat.Country,
                IsMailingAddress = !activeRows.Any(a => a.IsMailingAddress),
                IsActive = true,
                CreatedBy = actorEmail,
                RowVersion = BitConverter.GetBytes(0),
            };
            customer.Addresses.Add(linked);
            // Added to activeRows too so that SetPrimary below considers the new row.
            activeRows.Add(linked);
        }

        CustomerPrimaryAddress.SetPrimary(customer, activeRows, linked);
    }

    /// <summary>
    /// Must run after ValidateAddressRows: the First lookup below throws for an Id not in
    /// customer.Addresses, and validation is what rejects such Ids.
    /// </summary>
    private static void ApplyAddressRows(
        Customer customer, List<CustomerAddressInput> rows, string actorEmail)
    {
        // Blank rows are dropped, so all positions below, including the primary index and default
        // names, count only non-blank rows.
        var normalized = rows.Where(r => !r.IsBlank).ToList();
        // Listing an existing row that is currently inactive reactivates it, because every listed
        // row gets IsActive = true below.
        var listedIds = normalized.Where(r => r.Id is > 0).Select(r => r.Id!.Value).ToHashSet();

        // Retire active rows the form no longer lists, except brand-new rows being saved in the
        // same payload for the first time.
        foreach (var removed in customer.Addresses
                     .Where(a => a.IsActive && a.Id > 0 && !listedIds.Contains(a.Id))
                     .ToList())
        {
            removed.IsActive = false;
            removed.IsPrimary = false;
            removed.ModifiedDate = DateTime.UtcNow;
            removed.ModifiedBy = actorEmail;
        }

        var primaryIndex = normalized.FindIndex(r => r.IsPrimary);
        if (primaryIndex < 0)
            primaryIndex = 0;  // no row marked primary: the first row becomes primary
        var anyExplicitMailing = normalized.Any(r => r.IsMailingAddress);

        var active = new List<CustomerAddress>();
        CustomerAddress? primary = null;
        for (var i = 0; i < normalized.Count; i++)
        {
            var row = normalized[i];
            var address = row.Id is > 0
                ? customer.Addresses.First(a => a.Id == row.Id)
                : new CustomerAddress
                {
                    CreatedBy = actorEmail,
                    RowVersion = BitConverter.GetBytes(0),
                };
            if (row.Id is not > 0)
                customer.Addresses.Add(address);
            else
                address.ModifiedBy = actorEmail;

            // Unnamed rows get names from their non-blank position: three unnamed rows with the
            // second marked primary become "Address 1", "Primary Address", "Address 3".
            address.Name = !string.IsNullOrWhiteSpace(row.Name)
                ? row.Name.Trim()
                : i == primaryIndex ? "Primary Address" : $"Address {i + 1}";
            address.Address = Blank(row.Address)?.Trim();
            address.Address2 = Blank(row.Address2)?.Trim();
            address.City = Blank(row.City)?.Trim();
            address.State = Blank(row.State)?.Trim();
            address.PostalCode = Blank(row.PostalCode)?.Trim();
            // Country falls back first to the row's stored country, then to the customer's.
            address.Country = Blank(row.Country)?.Trim() ?? address.Country
                ?? customer.Country;
            address.IsActive = true;
            // When any row is flagged as mailing, the flags are used as sent (validation allows at
            // most one); otherwise the primary row is the mailing address.
            address.IsMailingAddress = anyExplicitMailing
                ? row.IsMailingAddress
                : i == primaryIndex;

            active.Add(address);
            if (i == primaryIndex)
                primary = address;
        }

        // Receives the whole collection, including rows just retired above.
        CustomerPrimaryAddress.SetPrimary(customer, customer.Addresses, primary);
    }

    private static CustomerWriteResult? ValidateAddressRows(
        List<CustomerAddressInput>? rows, Customer? existing)
    {
        if (rows == null)
            return null;

        var errors = new List<(string Field, string Message)>();

        // Indexes come from the submitted list before blank rows are skipped, so an error key such
        // as "Addresses[2].City" points at the third row the client sent.
        var indexed = rows.Select((r, i) => (Row: r, Index: i))
            .Where(x => !x.Row.IsBlank)
            .ToList();

        foreach (var (row, i) in indexed)
        {
            var prefix = $"Addresses[{i}].";
            // Require is a local function that captures prefix and i; it checks lengths after
            // trimming, matching the trimmed values ApplyAddressRows stores.
            Require("Name", "Name", row.Name, 100, required: false);
            Require("Address", "Street address", row.Address, 200);
            Require("Address2", "Address line 2", row.Address2, 200, required: false);
            Require("City", "City", row.City, 100);
            Require("State", "State", row.State, 50);
            Require("PostalCode", "ZIP/Postal code", row.PostalCode, 20);
            Require("Country", "Country", row.Country, 100, required: false);

            // Row Ids must already belong to the customer being saved; on create every positive Id
            // fails this check.
            if (row.Id is > 0 && (existing == null
                || !existing.Addresses.Any(a => a.Id == row.Id)))
                errors.Add((prefix + "Id", $"Address {i + 1} does not belong to this customer."));

            void Require(string field, string label, string? value, int max, bool required = true)
            {
                if (required && string.IsNullOrWhiteSpace(value))
                    errors.Add((prefix + field, $"Address {i + 1}: {label} is required."));
                else if (value != null && value.Trim().Length > max)
                    errors.Add((prefix + field, $"Address {i + 1}: {label} must be at most {max} characters."));
            }
        }

        // Whole-list rules: at most one primary, at most one mailing row, and no existing row
        // listed twice.
        if (indexed.Count(x => x.Row.IsPrimary) > 1)
            errors.Add(("Addresses", "Choose only one primary address."));
        if (indexed.Count(x => x.Row.IsMailingAddress) > 1)
            errors.Add(("Addresses", "Choose only one mailing address."));

        if (indexed.Where(x => x.Row.Id is > 0).GroupBy(x => x.Row.Id).Any(g => g.Count() > 1))
            errors.Add(("Addresses", "An address is listed twice."));

        if (errors.Count == 0)
            return null;

        // All collected errors are returned together so the form can mark every bad field at once.
        var result = CustomerWriteResult.Fail(
            CustomerWriteOutcome.ValidationFailed, "The addresses are not valid.");
        result.ValidationErrors.AddRange(errors);
        return result;
    }

    private static CustomerAddressWriteResult? ValidateAddress(
        CustomerAddressWriteRequest r, bool creating)
    {
        var errors = new List<(string Field, string Message)>();

        // The edit flow may send a partial body; a null field there means "unchanged",
        // not empty, so only the fields actually supplied are validated.
        Require("name", "Address name", r.Name, 100);
        Require("address", "Address", r.Address, 200);
        Require("address2", "Address line 2", r.Address2, 200, required: false);
        Require("city", "City", r.City, 100);
        Require("state", "State/Province", r.State, 50);
        Require("postalCode", "ZIP/Postal code", r.PostalCode, 20);
        Require("country", "Country", r.Country, 100, required: false);
        Require("notes", "Notes", r.Notes, 500, required: false);

        if (errors.Count == 0)
            return null;

        var result = CustomerAddressWriteResult.Fail(
            CustomerAddressWriteOutcome.ValidationFailed, "The address is not valid.");
        result.ValidationErrors.AddRange(errors);
        return result;

        void Require(string field, string label, string? value, int max, bool required = true)
        {
            // On create a null field is treated as empty, so required fields fail.
            if (value == null && !creating)
                return;  // partial edit body: field wasn't part of the request

            if (required && string.IsNullOrWhiteSpace(value))
                errors.Add((field, $"{label} is required."));
            else if (value != null && value.Length > max)
                errors.Add((field, $"{label} must be at most {max} characters."));
        }
    }

    // -------------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------------

    private async Task<ApplicationUser> RequireUserAsync(string actorUserId)
    {
        // Throws instead of returning a result, so callers must pass an existing user id.
        var user = await _context.Users.FindAsync(actorUserId);
        if (user == null)
            throw new InvalidOperationException($"Actor user '{actorUserId}' was not found.");
        return user;
    }

    private static CustomerWriteResult LeadSourceInvalid(LeadSourceResolution resolution)
    {
        // Uses the resolution's error text, or a generic message, both as the summary and as the
        // LeadSourceId field error.
        var result = CustomerWriteResult.Fail(
            CustomerWriteOutcome.ValidationFailed,
            resolution.Error ?? "Invalid lead source.");
        result.ValidationErrors.Add(("LeadSourceId", resolution.Error ?? "Invalid lead source."));
        return result;
    }

    private static CustomerWriteResult? Validate(SaveCustomerRequest request)
    {
        var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        // validateAllProperties: true runs every validation attribute on the request, not only
        // Required ones.
        if (System.ComponentModel.DataAnnotations.Validator.TryValidateObject(
                request, new System.ComponentModel.DataAnnotations.ValidationContext(request), results, validateAllProperties: true))
        {
            return null;
        }

        var result = CustomerWriteResult.Fail(
            CustomerWriteOutcome.ValidationFailed, "The customer is not valid.");
        foreach (var r in results)
        {
            // Errors not tied to a property are keyed by an empty field name.
            var field = r.MemberNames.FirstOrDefault() ?? string.Empty;
            result.ValidationErrors.Add((field, r.ErrorMessage ?? "Invalid value."));
        }
        return result;
    }

    /// <summary>The flat address columns, captured before an update for change detection.</summary>
    private readonly record struct FlatAddress(
        string? Address, string? Address2, string? City, string? State,
        string? PostalCode, string? Country)
    {
        /// <summary>
        /// Each column is passed through Blank, so record equality ignores differences between null
        /// and whitespace.
        /// </summary>
        public static FlatAddress Of(Customer c) => new(
            Blank(c.Address), Blank(c.Address2), Blank(c.City),
            Blank(c.State), Blank(c.PostalCode), Blank(c.Country));

        /// <summary>
        /// Country is left out, so a country alone does not make the address non-blank.
        /// </summary>
        public bool IsBlank => Address == null && Address2 == null && City == null
                               && State == null && PostalCode == null;
    }
}
