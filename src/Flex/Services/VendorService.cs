/*
 * Creates and edits vendors inside the acting user's organization. Results come back as a
 * VendorWriteResult whose Outcome reports success, validation failure, duplicate name or not
 * found, so none of these cases throws. Both write paths trim the name, run the shared Validate
 * rules and check for a same-named vendor in the organization. They store optional text through
 * Blank, so whitespace-only input becomes null. Create fills every field, while update touches
 * only the fields the request supplies.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed class VendorService : IVendorService
{
    /// <summary>
    /// Both the create and the update duplicate-name results carry this one message.
    /// </summary>
    public const string DuplicateNameMessage = "A vendor with this name already exists.";

    /// <summary>
    /// Every Validate call reuses this single attribute instance to check the contact email format.
    /// </summary>
    private static readonly EmailAddressAttribute Email = new();

    private readonly ApplicationDbContext _context;

    public VendorService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<VendorWriteResult> CreateAsync(
        VendorWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Whitespace-only names trim to an empty string, so "   " fails the required check just
        // like null.
        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name))
            return Invalid("name", "Vendor name is required");

        var validationFailure = Validate(request, name);
        if (validationFailure is not null)
            return validationFailure;

        // The check is scoped to the actor's organization, so a vendor in another organization may
        // already have the same name.
        var duplicate = await _context.Vendors
            .AnyAsync(v => v.Name == name && v.OrganizationId == actor.OrganizationId, ct);
        if (duplicate)
            return new VendorWriteResult
            {
                Outcome = VendorWriteOutcome.DuplicateName,
                ErrorField = "name",
                Message = DuplicateNameMessage,
            };

        // The same value is recorded as both creator and last updater, and the email is used when
        // the user name is null.
        var by = actor.UserName ?? actor.Email;
        // Optional fields pass through Blank, so "  Acme  " is stored as "Acme" and "   " as null;
        // an omitted IsActive defaults to true.
        var vendor = new Vendor
        {
            Name = name,
            Description = Blank(request.Description),
            ContactName = Blank(request.ContactName),
            ContactEmail = Blank(request.ContactEmail),
            ContactPhone = Blank(request.ContactPhone),
            Website = Blank(request.Website),
            DefaultShippingCompany = Blank(request.DefaultShippingCompany),
            OrganizationId = actor.OrganizationId,
            IsActive = request.IsActive ?? true,
            CreatedBy = by,
            UpdatedBy = by,
        };

        _context.Vendors.Add(vendor);
        await _context.SaveChangesAsync(ct);

        return new VendorWriteResult
        {
            Outcome = VendorWriteOutcome.Success,
            Vendor = vendor,
            Message = "Vendor created successfully.",
        };
    }

    // Org-scoped find + the same validation as create; the dup check only
    // runs when the name actually changes, excluding the vendor itself.
    public async Task<VendorWriteResult> UpdateAsync(
        int vendorId,
        VendorWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var vendor = await _context.Vendors
            .FirstOrDefaultAsync(v => v.Id == vendorId && v.OrganizationId == actor.OrganizationId, ct);
        if (vendor is null)
            return new VendorWriteResult
            {
                Outcome = VendorWriteOutcome.NotFound,
                Message = "Vendor not found",
            };

        // A null Name keeps the current name, while an empty or whitespace-only Name is rejected;
        // this null-versus-blank split is how a request expresses a partial update.
        var trimmedName = request.Name?.Trim();
        if (request.Name != null && string.IsNullOrEmpty(trimmedName))
            return Invalid("name", "Vendor name is required");

        // When the request omits the name, the stored name is validated instead, so the
        // 100-character rule still applies to it.
        var validationFailure = Validate(request, trimmedName ?? vendor.Name);
        if (validationFailure is not null)
            return validationFailure;

        // The comparison uses the trimmed value, so sending the current name with extra spaces
        // counts as unchanged and skips the query.
        var nameChanged = trimmedName != null && trimmedName != vendor.Name;
        if (nameChanged &&
            await _context.Vendors.AnyAsync(
                v => v.Name == trimmedName && v.OrganizationId == actor.OrganizationId && v.Id != vendor.Id,
                ct))
            return new VendorWriteResult
            {
                Outcome = VendorWriteOutcome.DuplicateName,
                ErrorField = "name",
                Message = DuplicateNameMessage,
            };

        if (trimmedName != null)
            vendor.Name = trimmedName;
        // For optional fields, null leaves the stored value alone, while an empty or whitespace
        // string clears it to null through Blank; for example, Website "" removes the website.
        if (request.Description != null)
            vendor.Description = Blank(request.Description);
        if (request.ContactName != null)
            vendor.ContactName = Blank(request.ContactName);
        if (request.ContactEmail != null)
            vendor.ContactEmail = Blank(request.ContactEmail);
        if (request.ContactPhone != null)
            vendor.ContactPhone = Blank(request.ContactPhone);
        if (request.Website != null)
            vendor.Website = Blank(request.Website);
        if (request.DefaultShippingCompany != null)
            vendor.DefaultShippingCompany = Blank(request.DefaultShippingCompany);
        if (request.IsActive.HasValue)
            vendor.IsActive = request.IsActive.Value;
        // The updater is stamped on every successful update, even when the request changed no
        // field.
        vendor.UpdatedBy = actor.UserName ?? actor.Email;

        await _context.SaveChangesAsync(ct);

        return new VendorWriteResult
        {
            Outcome = VendorWriteOutcome.Success,
            Vendor = vendor,
            Message = "Vendor updated successfully.",
        };
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is returned; null means the request
    /// passed. Optional fields are measured on the raw, untrimmed input, while name arrives already
    /// trimmed.
    /// </summary>
    private static VendorWriteResult? Validate(VendorWriteRequest r, string name)
    {
        if (name.Length > 100)
            return Invalid("name", "Vendor name must be at most 100 characters.");
        if (r.Description?.Length > 500)
            return Invalid("description", "Description must be at most 500 characters.");
        if (r.ContactName?.Length > 100)
            return Invalid("contactName", "Contact name must be at most 100 characters.");
        if (r.ContactEmail?.Length > 100)
            return Invalid("contactEmail", "Contact email must be at most 100 characters.");
        // Whitespace-only emails skip the format check because Blank stores them as null; any
        // other email is trimmed before it is checked.
        if (!string.IsNullOrWhiteSpace(r.ContactEmail) &&
            !Email.IsValid(r.ContactEmail.Trim()))
            return Invalid("contactEmail", "Contact email is not a valid email address.");
        if (r.ContactPhone?.Length > 20)
            return Invalid("contactPhone", "Contact phone must be at most 20 characters.");
        if (r.Website?.Length > 500)
            return Invalid("website", "Website must be at most 500 characters.");
        if (r.DefaultShippingCompany?.Length > 100)
            return Invalid(
                "defaultShippingCompany",
                "Default shipping company must be at most 100 characters.");

        return null;
    }

    /// <summary>
    /// Builds the ValidationFailed result used by both write paths, with ErrorField naming the
    /// rejected input.
    /// </summary>
    private static VendorWriteResult Invalid(string field, string message) => new()
    {
        Outcome = VendorWriteOutcome.ValidationFailed,
        ErrorField = field,
        Message = message,
    };

    /// <summary>
    /// Returns null for null, empty or whitespace input and the trimmed text otherwise, so "
    /// Freight Co " becomes "Freight Co".
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
