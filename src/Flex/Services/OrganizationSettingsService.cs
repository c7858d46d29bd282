/*
 * Validates admin-entered organization settings and writes them to the OrganizationSettings rows
 * of one organization, reporting every outcome through a SettingsWriteResult instead of throwing.
 * General settings go to a single row found by OrganizationId. The Pay Now link and schedule
 * defaults are written to all of the organization's rows, ordered by Id, so they stay in step.
 * Those two can also insert a caller-supplied entity when no row exists. Each write runs in the
 * same order: validate, load tracked rows, assign fields and audit stamps, then call
 * SaveChangesAsync once.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services.Payments;
using Flex.Services.Scheduling;
using Flex.ViewModels.Settings;

namespace Flex.Services;

/// <summary>
/// Reads and writes the per-organization settings edited on the admin settings screen.
/// </summary>
public class OrganizationSettingsService : IOrganizationSettingsService
{
    /// <summary>
    /// Writes depend on change tracking: rows are loaded tracked, changed in memory, then persisted
    /// by a single SaveChangesAsync call per method.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public OrganizationSettingsService(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Read-only lookup. Because of AsNoTracking, changes to the returned entity are not saved by a
    /// later SaveChangesAsync on this context. Returns null when the organization has no settings
    /// row.
    /// </summary>
    public Task<OrganizationSettings?> GetAsync(int organizationId, CancellationToken ct = default)
    {
        return _context.OrganizationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, ct);
    }

    /// <summary>
    /// Validation runs before any database read, so an invalid request never touches the database.
    /// On success the tracked row is updated field by field and returned through
    /// SettingsWriteResult.Ok.
    /// </summary>
    public async Task<SettingsWriteResult> UpdateGeneralAsync(int organizationId, ApplicationUser actor,
        UpdateGeneralSettingsRequest request, CancellationToken ct = default)
    {
        SettingsWriteResult? invalid = Validate(request);
        if (invalid != null)
        {
            return invalid;
        }

        OrganizationSettings? settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, ct);
        if (settings == null)
        {
            // The sync normally creates this; not existing yet isn't something the user can do about.
            return SettingsWriteResult.Fail(SettingsWriteOutcome.NotFound,
                "This organization's settings aren't available yet. They'll appear after the next sync.");
        }

        settings.DefaultTaxRate = request.DefaultTaxRate;
        settings.TaxMaterials = request.TaxMaterials;
        settings.TaxLabor = request.TaxLabor;
        settings.TaxCustomCharges = request.TaxCustomCharges;
        // Whitespace-only terms are stored as null rather than blank, and other values are
        // trimmed, so "  Net 30 " is stored as "Net 30".
        settings.DefaultPaymentTerms = string.IsNullOrWhiteSpace(request.DefaultPaymentTerms)
            ? null
            : request.DefaultPaymentTerms.Trim();
        settings.DefaultPaymentInstructions = request.DefaultPaymentInstructions;
        settings.OperationMode = request.OperationMode;
        settings.ShowJobsMenu = request.ShowJobsMenu;
        settings.ShowSalesOrdersMenu = request.ShowSalesOrdersMenu;
        settings.AllowNegativeInventory = request.AllowNegativeInventory;
        settings.CounterSalesMode = request.CounterSalesMode;
        settings.RequireCompletionNotes = request.RequireCompletionNotes;
        // An empty or whitespace-only display name falls back to the built-in label instead of
        // being stored blank, so menus always have text to show.
        settings.JobsDisplayName = string.IsNullOrWhiteSpace(request.JobsDisplayName)
            ? "Jobs"
            : request.JobsDisplayName.Trim();
        settings.SalesOrdersDisplayName = string.IsNullOrWhiteSpace(request.SalesOrdersDisplayName)
            ? "Sales Orders"
            : request.SalesOrdersDisplayName.Trim();
        settings.BlockedStates = request.BlockedStates;
        settings.EmailReplyToAddress = string.IsNullOrWhiteSpace(request.EmailReplyToAddress)
            ? null
            : request.EmailReplyToAddress.Trim();
        settings.UpdatedBy = actor.Email;
        settings.UpdatedDate = DateTime.UtcNow;
        settings.ModifiedBy = actor.Email;

        // Only DbUpdateException is turned into a SaveFailed result, with the exception attached.
        // Cancellation and other exceptions still propagate to the caller.
        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            return SettingsWriteResult.Fail(SettingsWriteOutcome.SaveFailed,
                "The settings could not be saved.", ex);
        }

        return SettingsWriteResult.Ok(settings);
    }

    // The Pay Now link is an organization-level setting: writes fan out to every
    // settings row in the organization, and the first row by Id is the canonical one.
    //
    // The template is validated here as well as by the caller, so every write path
    // gets the same answer.
    public async Task<SettingsWriteResult> UpdatePaymentLinkAsync(int organizationId, ApplicationUser actor,
        bool enabled, string? template, OrganizationSettings? createIfMissing = null,
        CancellationToken ct = default)
    {
        // Null, empty and whitespace-only templates all become null, which the rest of the method
        // treats as "no template".
        string? trimmed = string.IsNullOrWhiteSpace(template) ? null : template.Trim();

        List<OrganizationSettings> all = await _context.OrganizationSettings
            .Where(s => s.OrganizationId == organizationId)
            .OrderBy(s => s.Id)
            .ToListAsync(ct);

        // Turning the link off while keeping the stored template is not re-validated.
        OrganizationSettings? canonical = all.FirstOrDefault();
        // Example: the stored template is T, and the request is enabled=false with template T.
        // Then disabling is true and T is not validated again, so a template that would now fail
        // validation can still be switched off. If there is no row, disabling is false.
        bool disabling = !enabled && canonical != null && trimmed == canonical.PaymentLinkTemplate;

        // Turning the link on requires a template; turning it off with nothing stored is always allowed.
        string? templateError = trimmed != null
            ? (disabling ? null : PaymentLinkTemplate.Validate(trimmed))
            : (enabled ? "Enter the pay-page URL to turn the Pay Now link on." : null);
        // The error is reported twice, as the result message and under the PaymentLinkTemplate
        // field, so a form can show it beside the input.
        if (templateError != null)
        {
            SettingsWriteResult failed = SettingsWriteResult.Fail(SettingsWriteOutcome.ValidationFailed, templateError);
            failed.ValidationErrors.Add((nameof(OrganizationSettings.PaymentLinkTemplate), templateError));
            return failed;
        }

        // The fallback entity must belong to the same organization. Otherwise the call reports
        // NotFound, as it does when no entity is supplied.
        if (canonical == null)
        {
            // No row exists yet; fall back to the caller-supplied entity for this organization.
            if (createIfMissing == null || createIfMissing.OrganizationId != organizationId)
            {
                return SettingsWriteResult.Fail(SettingsWriteOutcome.NotFound,
                    "This organization's settings aren't available yet. They'll appear after the next sync.");
            }

            _context.OrganizationSettings.Add(createIfMissing);
            // Adding the new entity to the list as well means the loop below sets its payment
            // fields and audit stamps like any existing row.
            all.Add(createIfMissing);
            canonical = createIfMissing;
        }

        // Every row gets the same enabled flag and template, and the same audit user in UpdatedBy
        // and ModifiedBy.
        foreach (OrganizationSettings settingsRow in all)
        {
            settingsRow.PaymentLinkEnabled = enabled;
            settingsRow.PaymentLinkTemplate = trimmed;
            settingsRow.UpdatedBy = actor.Email;
            settingsRow.UpdatedDate = DateTime.UtcNow;
            settingsRow.ModifiedBy = actor.Email;
        }

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            return SettingsWriteResult.Fail(SettingsWriteOutcome.SaveFailed,
                "The settings could not be saved.", ex);
        }

        // The result carries the lowest-Id row, or the newly added entity when none existed.
        return SettingsWriteResult.Ok(canonical);
    }

    // Writes the default schedule window and time slots to every one of the
    // organization's settings rows. `createIfMissing` is used when no row exists yet.
    //
    // Validation lives in ScheduleWindow.ValidateDefaultWindowMinutes and
    // ScheduleTimeSlots.Validate, enforced again here.
    public async Task<SettingsWriteResult> UpdateScheduleDefaultsAsync(int organizationId, ApplicationUser actor,
        int? defaultWindowMinutes, string? timeSlots, OrganizationSettings? createIfMissing = null,
        CancellationToken ct = default)
    {
        // The failure result is built first so that both validators run and every problem is
        // collected, rather than stopping at the first one.
        SettingsWriteResult failed = SettingsWriteResult.Fail(SettingsWriteOutcome.ValidationFailed, null);

        string? windowError = ScheduleWindow.ValidateDefaultWindowMinutes(defaultWindowMinutes);
        if (windowError != null)
        {
            failed.ValidationErrors.Add((nameof(OrganizationSettings.DefaultScheduleWindowMinutes), windowError));
        }

        string? slotsError = ScheduleTimeSlots.Validate(timeSlots);
        if (slotsError != null)
        {
            failed.ValidationErrors.Add((nameof(OrganizationSettings.ScheduleTimeSlots), slotsError));
        }

        if (failed.ValidationErrors.Count > 0)
        {
            // Example: with both checks failing, Message is the window error and the slots error
            // joined by a single space.
            failed.Message = string.Join(" ", failed.ValidationErrors.Select(e => e.Message));
            return failed;
        }

        // Normalization runs only after validation has passed, so it never sees input the
        // validator rejected.
        string? normalizedSlots = ScheduleTimeSlots.Normalize(timeSlots);

        List<OrganizationSettings> rows = await _context.OrganizationSettings
            .Where(s => s.OrganizationId == organizationId)
            .OrderBy(s => s.Id)
            .ToListAsync(ct);
        if (rows.Count == 0)
        {
            if (createIfMissing == null || createIfMissing.OrganizationId != organizationId)
            {
                return SettingsWriteResult.Fail(SettingsWriteOutcome.NotFound,
                    "This organization's settings aren't available yet. They'll appear after the next sync.");
            }

            _context.OrganizationSettings.Add(createIfMissing);
            rows.Add(createIfMissing);
        }

        foreach (OrganizationSettings row in rows)
        {
            // A cleared window becomes 0 on rows that had one and stays null otherwise.
            row.DefaultScheduleWindowMinutes = defaultWindowMinutes
                ?? (row.DefaultScheduleWindowMinutes != null ? 0 : (int?)null);

            // Cleared time slots become an empty string on rows that had some and stay null otherwise.
            row.ScheduleTimeSlots = normalizedSlots ?? (row.ScheduleTimeSlots != null ? string.Empty : null);

            row.UpdatedBy = actor.Email;
            row.UpdatedDate = DateTime.UtcNow;
            row.ModifiedBy = actor.Email;
        }

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            return SettingsWriteResult.Fail(SettingsWriteOutcome.SaveFailed,
                "The settings could not be saved.", ex);
        }

        // The list is ordered by Id, so this is the lowest-Id row, or the entity just added when
        // none existed.
        return SettingsWriteResult.Ok(rows[0]);
    }

    private static SettingsWriteResult? Validate(UpdateGeneralSettingsRequest request)
    {
        var errors = new List<ValidationResult>();
        // validateAllProperties: true makes the DataAnnotations validator check every attribute on
        // the request, not only [Required].
        bool valid = Validator.TryValidateObject(request, new ValidationContext(request), errors, validateAllProperties: true);

        // The range is inclusive, so 0 and 100 pass and 100.01 fails. The check runs even when the
        // attribute checks have already failed, so all errors are reported together.
        if (request.DefaultTaxRate < 0m || request.DefaultTaxRate > 100m)
        {
            valid = false;
            errors.Add(new ValidationResult("Tax rate must be between 0 and 100.",
                new[] { nameof(UpdateGeneralSettingsRequest.DefaultTaxRate) }));
        }

        if (valid)
        {
            return null;
        }

        var result = SettingsWriteResult.Fail(SettingsWriteOutcome.ValidationFailed,
            "These settings aren't valid.");
        foreach (ValidationResult error in errors)
        {
            // An error with no member name is filed under an empty field key, and a null message
            // becomes "Invalid value.".
            string field = error.MemberNames.FirstOrDefault() ?? string.Empty;
            result.ValidationErrors.Add((field, error.ErrorMessage ?? "Invalid value."));
        }

        return result;
    }
}
