/*
 * Reads and updates an organization's general settings through the EF Core context. GetAsync
 * returns an untracked snapshot of the settings row. UpdateGeneralAsync first validates the
 * request, then loads the tracked row, copies each field across with whitespace normalization,
 * stamps the actor's email and the UTC time, and saves. Expected failures come back as
 * SettingsWriteResult values rather than exceptions: ValidationFailed with per-member errors,
 * NotFound when the organization has no row, and SaveFailed wrapping a DbUpdateException.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Settings;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class OrganizationSettingsService : IOrganizationSettingsService
{
    private readonly ApplicationDbContext _context;

    public OrganizationSettingsService(ApplicationDbContext context)
    {
        _context = context;
    }

    public Task<OrganizationSettings?> GetAsync(int organizationId, CancellationToken ct = default)
    {
        // AsNoTracking: the settings page reads these, it doesn't track them
        // for writing, so don't hold them in the change tracker.
        return _context.OrganizationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, ct);
    }

    public async Task<SettingsWriteResult> UpdateGeneralAsync(
        int organizationId,
        ApplicationUser actor,
        UpdateGeneralSettingsRequest request,
        CancellationToken ct = default)
    {
        // Validate what we were sent, whatever the caller checked already.
        var invalid = Validate(request);
        // This returns before any query runs, so an invalid request never touches the database.
        if (invalid is not null) return invalid;

        // Tracked on purpose here, even though GetAsync doesn't track:
        // we're going to mutate this entity and save it.
        var settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, ct);

        if (settings is null)
        {
            // No row yet: the settings appear after the next sync.
            return SettingsWriteResult.Fail(
                SettingsWriteOutcome.NotFound,
                "This organization's settings aren't available yet. They'll appear after the next sync.");
        }

        settings.DefaultTaxRate = request.DefaultTaxRate;
        settings.TaxMaterials = request.TaxMaterials;
        settings.TaxLabor = request.TaxLabor;
        settings.TaxCustomCharges = request.TaxCustomCharges;
        // Blank or whitespace-only terms are stored as null; anything else is trimmed, so "  Net
        // 30 " becomes "Net 30".
        settings.DefaultPaymentTerms = string.IsNullOrWhiteSpace(request.DefaultPaymentTerms) ? null : request.DefaultPaymentTerms.Trim();
        // Payment instructions are stored as sent, with no trimming and no conversion to null.
        settings.DefaultPaymentInstructions = request.DefaultPaymentInstructions;
        settings.OperationMode = request.OperationMode;
        settings.ShowJobsMenu = request.ShowJobsMenu;
        settings.ShowSalesOrdersMenu = request.ShowSalesOrdersMenu;
        settings.AllowNegativeInventory = request.AllowNegativeInventory;
        settings.CounterSalesMode = request.CounterSalesMode;
        // Unlike the nullable text fields, the display names fall back to a default, so "   "
        // becomes "Jobs".
        settings.JobsDisplayName = string.IsNullOrWhiteSpace(request.JobsDisplayName) ? "Jobs" : request.JobsDisplayName.Trim();
        settings.SalesOrdersDisplayName = string.IsNullOrWhiteSpace(request.SalesOrdersDisplayName) ? "Sales Orders" : request.SalesOrdersDisplayName.Trim();
        settings.BlockedStates = request.BlockedStates;
        settings.EmailReplyToAddress = string.IsNullOrWhiteSpace(request.EmailReplyToAddress) ? null : request.EmailReplyToAddress.Trim();
        settings.UpdatedBy = actor.Email;
        settings.UpdatedDate = DateTime.UtcNow;
        settings.ModifiedBy = actor.Email;

        try
        {
            // Only DbUpdateException becomes a result; any other exception, including cancellation
            // through ct, reaches the caller.
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            return SettingsWriteResult.Fail(
                SettingsWriteOutcome.SaveFailed,
                "The settings could not be saved.", ex);
        }

        return SettingsWriteResult.Ok(settings);
    }

    private static SettingsWriteResult? Validate(UpdateGeneralSettingsRequest request)
    {
        var results = new List<ValidationResult>();
        // With validateAllProperties set to true, every data annotation on the request is checked,
        // not just Required, and all failures go into results.
        var valid = Validator.TryValidateObject(request, new ValidationContext(request), results, validateAllProperties: true);

        // This range check runs in addition to the annotations, and its error is merged with
        // theirs. Both bounds are inclusive, so 0 and 100 pass and 100.01 fails.
        if (request.DefaultTaxRate < 0m ||
            request.DefaultTaxRate > 100m)
        {
            valid = false;
            results.Add(new ValidationResult(
                "Tax rate must be between 0 and 100.",
                new[] { nameof(request.DefaultTaxRate) }));
        }

        if (valid) return null;

        var write = SettingsWriteResult.Fail(
            SettingsWriteOutcome.ValidationFailed, "These settings aren't valid.");
        foreach (var r in results)
        {
            // Only the first member name is kept. An error with no member names is keyed by an
            // empty string.
            var member = r.MemberNames.FirstOrDefault() ?? string.Empty;
            // A null error message is replaced so that every entry carries some text.
            write.ValidationErrors.Add((member, r.ErrorMessage ?? "Invalid value."));
        }
        return write;
    }
}
