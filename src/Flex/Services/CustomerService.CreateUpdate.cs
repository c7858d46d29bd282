/*
 * Creates and updates customer records for one organization through the EF Core context, returning
 * a CustomerWriteResult rather than throwing for expected failures. Both writes first resolve the
 * acting user, which throws when the id is unknown, then run data-annotation validation, copy
 * request fields onto the entity and save. Create may add a primary address row and, when an
 * emitter is injected, sends a customer.created webhook after the save. Update scopes its lookup
 * to the organization and to non-deleted rows, and maps concurrency exceptions to a conflict or
 * not-found outcome.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Customers;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class CustomerService : ICustomerService
{
    /// <summary>
    /// Returned as the message of a ConcurrencyConflict result when the row still exists but its
    /// version no longer matched.
    /// </summary>
    public const string ConcurrencyMessage =
        "The customer was modified by another user. Please reload and try again.";

    private readonly ApplicationDbContext _context;
    private readonly ILogger<CustomerService> _logger;
    /// <summary>
    /// Optional; when null, no webhook is sent after a create.
    /// </summary>
    private readonly IWebhookEmitter? _webhooks;

    public CustomerService(ApplicationDbContext context, ILogger<CustomerService> logger,
        IWebhookEmitter? webhooks = null)
    {
        _context = context;
        _logger = logger;
        _webhooks = webhooks;
    }

    public async Task<CustomerWriteResult> CreateAsync(
        SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default)
    {
        // Runs before validation, so an unknown actor throws even when the request is also
        // invalid.
        var actor = await RequireUserAsync(actorUserId);

        var validation = Validate(request);
        if (validation != null)
            return validation;

        // Country falls back to "USA" when the request omits it, and a default PriceTier becomes
        // Standard; the balance starts at zero and the customer starts active regardless of the
        // request.
        var customer = new Customer
        {
            OrganizationId = orgId,
            CreatedBy      = actor.Email!,
            Name           = request.Name,
            CompanyName    = request.CompanyName,
            CustomerType   = request.CustomerType,
            PrimaryContact = request.PrimaryContact,
            Email          = request.Email,
            Phone          = request.Phone,
            MobilePhone    = request.MobilePhone,
            Address        = request.Address,
            Address2       = request.Address2,
            City           = request.City,
            State          = request.State,
            PostalCode     = request.PostalCode,
            Country        = request.Country ?? "USA",
            TaxId          = request.TaxId,
            IsTaxExempt    = request.IsTaxExempt,
            PriceTier      = request.PriceTier == default ? PriceTier.Standard : request.PriceTier,
            PaymentTerms   = request.PaymentTerms,
            CreditLimit    = request.CreditLimit,
            CurrentBalance = 0,
            IsActive       = true,
            CustomerStatus = request.CustomerStatus,
            WarningNotes   = request.WarningNotes,
            Notes          = request.Notes,
            RowVersion     = BitConverter.GetBytes(0)
        };

        // Address2 alone does not count: a request with only City set still produces one address
        // row, while one with only Address2 produces none.
        if (!string.IsNullOrWhiteSpace(request.Address) ||
            !string.IsNullOrWhiteSpace(request.City) ||
            !string.IsNullOrWhiteSpace(request.State) ||
            !string.IsNullOrWhiteSpace(request.PostalCode))
        {
            // Uses customer.Country rather than request.Country, so the address gets the same
            // "USA" fallback as the customer.
            customer.Addresses.Add(new CustomerAddress
            {
                Name              = "Primary Address",
                Address           = request.Address,
                Address2          = request.Address2,
                City              = request.City,
                State             = request.State,
                PostalCode        = request.PostalCode,
                Country           = customer.Country,
                IsMailingAddress  = true,
                IsActive          = true,
                CreatedBy         = actor.Email!,
                RowVersion        = BitConverter.GetBytes(0)
            });
        }

        _context.Customers.Add(customer);

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to create customer {Name} in organization {OrganizationId}",
                request.Name, orgId);
            return CustomerWriteResult.Fail(CustomerWriteOutcome.SaveFailed,
                "The customer could not be saved.", ex);
        }

        // Runs only after a successful save, so the payload reads the Id the save assigned; a
        // failed save returns before any event is sent.
        if (_webhooks != null)
            await _webhooks.EmitAsync(customer.OrganizationId, "customer.created",
                new CustomerWebhookData { Id = customer.Id, Name = customer.Name, Email = customer.Email,
                    CustomerType = customer.CustomerType.ToString() }, ct);

        return CustomerWriteResult.Ok(customer);
    }

    public async Task<CustomerWriteResult> UpdateAsync(
        int customerId, SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default)
    {
        var actor = await RequireUserAsync(actorUserId);

        // Soft-deleted customers and customers of other organizations are treated as absent.
        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == orgId && !c.IsDeleted, ct);

        if (customer == null)
            return CustomerWriteResult.Fail(CustomerWriteOutcome.NotFound, null, null);

        // Checked after the lookup, so an invalid request for a missing customer yields NotFound
        // rather than ValidationFailed.
        var validation = Validate(request);
        if (validation != null)
            return validation;

        customer.Name           = request.Name;
        customer.CompanyName    = request.CompanyName;
        customer.CustomerType   = request.CustomerType;
        customer.PrimaryContact = request.PrimaryContact;
        customer.Email          = request.Email;
        customer.Phone          = request.Phone;
        customer.MobilePhone    = request.MobilePhone;
        customer.Address        = request.Address;
        customer.Address2       = request.Address2;
        customer.City           = request.City;
        customer.State          = request.State;
        customer.PostalCode     = request.PostalCode;
        customer.Country        = request.Country;
        customer.TaxId          = request.TaxId;
        customer.PriceTier      = request.PriceTier;
        customer.PaymentTerms   = request.PaymentTerms;
        customer.CreditLimit    = request.CreditLimit;
        customer.IsActive       = request.IsActive;
        customer.CustomerStatus = request.CustomerStatus;
        customer.IsTaxExempt    = request.IsTaxExempt;
        customer.WarningNotes   = request.WarningNotes;
        customer.Notes          = request.Notes;
        customer.ModifiedBy     = actor.Email!;

        // Optimistic concurrency: send the row version the caller loaded with.
        // A mismatch throws DbUpdateConcurrencyException, translated to a
        // concurrency-conflict result below.
        if (request.RowVersion != null)
            _context.Entry(customer).OriginalValues["RowVersion"] = request.RowVersion;

        // The concurrency catch must come before the general DbUpdateException catch, because
        // DbUpdateConcurrencyException derives from it and would otherwise be handled as a plain
        // save failure.
        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The row may have been removed concurrently; distinguish that from
            // a genuine version conflict so the caller can react correctly.
            var stillExists = await _context.Customers
                .AnyAsync(c => c.Id == customerId && c.OrganizationId == orgId, ct);

            // The existence check ignores IsDeleted, so a row soft-deleted by someone else still
            // counts as existing and reports a conflict; only a row that is physically gone gives
            // NotFound.
            return stillExists
                ? CustomerWriteResult.Fail(CustomerWriteOutcome.ConcurrencyConflict, ConcurrencyMessage, null)
                : CustomerWriteResult.Fail(CustomerWriteOutcome.NotFound, null, null);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to update customer {CustomerId} in organization {OrganizationId}",
                customerId, orgId);
            return CustomerWriteResult.Fail(CustomerWriteOutcome.SaveFailed,
                "The customer could not be saved.", ex);
        }

        return CustomerWriteResult.Ok(customer);
    }

    /// <summary>
    /// Looks the actor up by primary key and throws InvalidOperationException when absent; both
    /// callers then read its Email with the null-forgiving operator.
    /// </summary>
    private async Task<ApplicationUser> RequireUserAsync(string actorUserId)
    {
        var user = await _context.Users.FindAsync(actorUserId);
        if (user == null)
            throw new InvalidOperationException($"Actor user '{actorUserId}' was not found.");
        return user;
    }

    /// <summary>
    /// Returns null when the request passes every data-annotation rule, including property-level
    /// ones since validateAllProperties is true; otherwise returns one ValidationFailed result
    /// carrying each error as a (field, message) pair.
    /// </summary>
    private static CustomerWriteResult? Validate(SaveCustomerRequest request)
    {
        var results = new List<ValidationResult>();
        var context = new ValidationContext(request);
        if (Validator.TryValidateObject(request, context, results, validateAllProperties: true))
            return null;

        var failure = CustomerWriteResult.Fail(
            CustomerWriteOutcome.ValidationFailed, "The customer is not valid.", null);

        foreach (var result in results)
        {
            // Only the first member name is kept, so an error naming Email and Phone is filed
            // under Email; an error with no member gets an empty field name.
            var field = result.MemberNames.FirstOrDefault() ?? string.Empty;
            failure.ValidationErrors.Add((field, result.ErrorMessage ?? "Invalid value."));
        }

        return failure;
    }
}
