/*
 * Validates and applies create and update requests for catalog item templates in the actor's
 * organization, reporting each outcome as a CatalogItemWriteResult rather than throwing. Create
 * checks the name, money values, category and name uniqueness. It then builds a template request
 * that stores Cost and Unit Price as number properties and passes it to the template service.
 * Update loads a live, non-draft template, validates the request, and resolves the vendor and part
 * number. Inside one database transaction it then applies rename, field edits, category change and
 * repricing in that order, rolling back on any refusal or exception.
 */
using System.Globalization;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Implements the unified item-catalog service: create and update.
/// Delegates the heavy machinery — rename cascade, repricing, category apply — to the item-template
/// services.
/// </summary>
public class ItemCatalogService : IItemCatalogService
{
    /// <summary>
    /// Property names under which money values are stored on a new template; Create adds Cost
    /// before Unit Price.
    /// </summary>
    private const string UnitPriceProperty = "Unit Price";
    private const string CostProperty = "Cost";
    /// <summary>
    /// Checked against the trimmed name, so surrounding whitespace does not count toward the limit.
    /// </summary>
    private const int NameMaxLength = 100;

    private readonly ApplicationDbContext _context;
    private readonly IItemTemplateService _templates;
    private readonly IItemEditService _edit;
    private readonly IItemPricingService _pricing;
    private readonly ICategoryService _categories;
    private readonly ILogger<ItemCatalogService> _logger;

    /// <summary>
    /// Initializes the catalog service with the template services it delegates writes to.
    /// </summary>
    public ItemCatalogService(
        ApplicationDbContext context,
        IItemTemplateService templates,
        IItemEditService edit,
        IItemPricingService pricing,
        ICategoryService categories,
        ILogger<ItemCatalogService> logger)
    {
        _context = context;
        _templates = templates;
        _edit = edit;
        _pricing = pricing;
        _categories = categories;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<CatalogItemWriteResult> CreateAsync(
        CreateCatalogItemRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Errors are collected rather than returned one by one, so the caller gets every field
        // problem in a single ValidationFailed result.
        var errors = new List<(string Field, string Message)>();

        // A null name becomes empty and then fails as required inside ValidateName.
        var name = (request.Name ?? string.Empty).Trim();
        ValidateName(name, errors);
        ValidateMoney(request.UnitPrice, "unitPrice", errors);
        ValidateMoney(request.Cost, "cost", errors);
        if (errors.Count > 0)
            return CatalogItemWriteResult.ValidationFailed(errors);

        // The lookup is scoped to the actor's organization, so a category id belonging to another
        // organization reports as not found.
        if (request.CategoryId.HasValue && !await CategoryExistsAsync(request.CategoryId.Value, actor.OrganizationId, ct))
            return CatalogItemWriteResult.CategoryNotFound();

        // No template exists yet, so nothing is excluded from the uniqueness check.
        if (await NameTakenAsync(name, actor.OrganizationId, null, ct))
            return CatalogItemWriteResult.DuplicateName(name);

        var template = new CreateItemTemplateRequest
        {
            Name = name,
            Description = NormalizeDescription(request.Description),
            CategoryId = request.CategoryId
        };
        // A money property is added only when a value was supplied, so an omitted price leaves no
        // property at all rather than a zero.
        if (request.Cost.HasValue)
            template.Properties.Add(MoneyProperty(CostProperty, request.Cost.Value));
        if (request.UnitPrice.HasValue)
            template.Properties.Add(MoneyProperty(UnitPriceProperty, request.UnitPrice.Value));

        // Any exception from the template service is logged with the name and organization and
        // returned as SaveFailed with no message.
        try
        {
            var result = await _templates.CreateTemplateAsync(template, actor, ct);
            return CatalogItemWriteResult.Success(result.TemplateId, result.SuccessMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create catalog item '{Name}' for organization {OrgId}",
                name, actor.OrganizationId);
            return CatalogItemWriteResult.SaveFailed(null);
        }
    }

    /// <inheritdoc />
    public async Task<CatalogItemWriteResult> UpdateAsync(
        int templateId,
        UpdateCatalogItemRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // An empty request is rejected before any database lookup; the empty field name marks a
        // request-level error.
        if (!request.HasChanges)
            return CatalogItemWriteResult.ValidationFailed(string.Empty, "Provide at least one field to change.");

        // Soft-deleted templates, drafts and other organizations' templates all produce the same
        // NotFound.
        var template = await _context.ItemTemplates.FirstOrDefaultAsync(t =>
            t.Id == templateId && t.OrganizationId == actor.OrganizationId && !t.IsDeleted && !t.IsDraft, ct);
        if (template == null)
            return CatalogItemWriteResult.NotFound();

        var errors = new List<(string Field, string Message)>();
        // A null name means unchanged; a whitespace-only name trims to empty and fails as
        // required.
        string? newName = request.Name?.Trim();
        if (newName != null)
            ValidateName(newName, errors);
        ValidateMoney(request.UnitPrice, "unitPrice", errors);
        ValidateMoney(request.Cost, "cost", errors);
        if (errors.Count > 0)
            return CatalogItemWriteResult.ValidationFailed(errors);

        if (request.CategoryId.HasValue && !await CategoryExistsAsync(request.CategoryId.Value, actor.OrganizationId, ct))
            return CatalogItemWriteResult.CategoryNotFound();

        // Normalization runs even when no part number was given; only a returned error stops the
        // update.
        var (partNumber, partNumberError) = ItemVendorLink.NormalizePartNumber(request.VendorPartNumber);
        if (partNumberError != null)
            return CatalogItemWriteResult.ValidationFailed("vendorPartNumber", partNumberError);

        Vendor? preferredVendor = null;
        // ClearPreferredVendor takes precedence: when it is set, any PreferredVendorId is ignored
        // and the vendor is cleared below.
        if (!request.ClearPreferredVendor && request.PreferredVendorId.HasValue)
        {
            var (vendor, vendorError) = await ItemVendorLink.ResolveForWriteAsync(
                _context, actor.OrganizationId, request.PreferredVendorId.Value, ct);
            if (vendor == null)
                return CatalogItemWriteResult.ValidationFailed("preferredVendorId", vendorError!);
            preferredVendor = vendor;
        }

        // The comparison is ordinal, so a case-only change such as "bolt" to "Bolt" counts as a
        // rename and goes through the uniqueness check, which excludes this template itself.
        bool renaming = newName != null && !string.Equals(newName, template.Name, StringComparison.Ordinal);
        if (renaming && await NameTakenAsync(newName!, actor.OrganizationId, templateId, ct))
            return CatalogItemWriteResult.DuplicateName(newName!);

        // Whitespace-only text clears the description like the flag does. For example, "  " clears
        // it, " New " sets "New", and null without the flag leaves it untouched.
        bool clearDescription = request.ClearDescription || request.Description?.Trim().Length == 0;
        bool settingDescription = !clearDescription && request.Description != null;
        // Sending the current category id is not a change, so the category's properties are not
        // applied again.
        bool changingCategory = request.CategoryId.HasValue && request.CategoryId != template.CategoryId;
        bool repricing = request.UnitPrice.HasValue || request.Cost.HasValue;

        // Every write below shares this transaction, so a rename or category change is undone when
        // a later step is refused.
        using var transaction = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            if (renaming)
            {
                var rename = await _edit.UpdateTemplateNameAsync(
                    new UpdateItemNameRequest { ItemTemplateId = templateId, NewName = newName! },
                    actor,
                    ct);
                // A refused rename is rolled back explicitly and logged, and the caller receives
                // SaveFailed without the service's error text.
                if (rename.Status != ItemEditStatus.Ok || !rename.Response.Success)
                {
                    await transaction.RollbackAsync(ct);
                    _logger.LogError("Rename of ItemTemplate {TemplateId} refused: {Errors}",
                        templateId, string.Join("; ", rename.Response.Errors ?? new List<string>()));
                    return CatalogItemWriteResult.SaveFailed(null);
                }
            }

            if (clearDescription)
            {
                template.Description = null;
                template.UpdatedAt = DateTime.UtcNow;
            }
            else if (settingDescription)
            {
                template.Description = request.Description!.Trim();
                template.UpdatedAt = DateTime.UtcNow;
            }

            // When this branch runs without a resolved vendor, it is clearing, so the sync id
            // becomes null.
            if (request.ClearPreferredVendor || preferredVendor != null)
            {
                template.PreferredVendorSyncId = preferredVendor?.SyncId;
                template.UpdatedAt = DateTime.UtcNow;
            }

            // Any supplied part number overwrites the stored one, including input that normalized
            // to null.
            if (request.VendorPartNumber != null)
            {
                template.VendorPartNumber = partNumber;
                template.UpdatedAt = DateTime.UtcNow;
            }

            if (changingCategory)
            {
                template.CategoryId = request.CategoryId;
                template.UpdatedAt = DateTime.UtcNow;

                // Pending edits are saved inside the transaction before the category service
                // applies that category's properties to the template.
                await _context.SaveChangesAsync(ct);
                await _categories.ApplyPropertiesToItemTemplateAsync(templateId, request.CategoryId!.Value);
            }

            if (repricing)
            {
                // Repricing targets only this template, passes null for an unchanged price or
                // cost, and leaves existing inventory and custom pricing alone.
                var pricing = await _pricing.BulkUpdatePricingAsync(new BulkUpdatePricingRequest
                {
                    ItemTemplateIds = new List<int> { templateId },
                    Cost = request.Cost,
                    Price = request.UnitPrice,
                    PushToExistingInventory = false,
                    OverwriteCustomPricing = false
                }, actor, ct);
                if (!pricing.Success)
                {
                    await transaction.RollbackAsync(ct);
                    _logger.LogError("Repricing of ItemTemplate {TemplateId} refused: {Errors}",
                        templateId, string.Join("; ", pricing.Errors));
                    return CatalogItemWriteResult.SaveFailed(null);
                }
            }

            // This save persists any edits made after the category step, or all edits when the
            // category did not change, before the commit.
            await _context.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            return CatalogItemWriteResult.Success(templateId, $"Item '{template.Name}' updated.");
        }
        catch (Exception ex)
        {
            // Rollback uses CancellationToken.None so that a cancelled request still rolls back
            // its changes.
            await transaction.RollbackAsync(CancellationToken.None);
            _logger.LogError(ex, "Failed to update catalog item {TemplateId} for organization {OrgId}",
                templateId, actor.OrganizationId);
            return CatalogItemWriteResult.SaveFailed(null);
        }
    }

    /// <summary>
    /// An empty name reports only the required error and skips the length check.
    /// </summary>
    private static void ValidateName(string name, List<(string Field, string Message)> errors)
    {
        if (name.Length == 0)
        {
            errors.Add(("name", "Name is required."));
            return;
        }

        if (name.Length > NameMaxLength)
            errors.Add(("name", $"Name must be {NameMaxLength} characters or fewer."));
    }

    /// <summary>
    /// A null value means not provided and passes; zero is allowed.
    /// </summary>
    private static void ValidateMoney(decimal? value, string field, List<(string Field, string Message)> errors)
    {
        if (value.HasValue && value.Value < 0)
            errors.Add((field, $"{field} cannot be negative."));
    }

    private static string? NormalizeDescription(string? description) =>
        string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    /// <summary>
    /// F2 with the invariant culture gives a fixed two-decimal string regardless of server culture.
    /// For example, 12.5 becomes "12.50" and 3.456 becomes "3.46".
    /// </summary>
    private static ItemTemplatePropertyInput MoneyProperty(string name, decimal value) => new()
    {
        PropertyName = name,
        PropertyValue = value.ToString("F2", CultureInfo.InvariantCulture),
        DataType = PropertyDataType.Number
    };

    private Task<bool> CategoryExistsAsync(int categoryId, int organizationId, CancellationToken ct) =>
        _context.ItemCategories.AnyAsync(c =>
            c.Id == categoryId && c.OrganizationId == organizationId && !c.IsDeleted, ct);

    /// <summary>
    /// Update passes its own id as excludeTemplateId so the template does not collide with itself.
    /// Soft-deleted templates never block a name.
    /// </summary>
    private Task<bool> NameTakenAsync(string name, int organizationId, int? excludeTemplateId, CancellationToken ct) =>
        _context.ItemTemplates.AnyAsync(t =>
            t.OrganizationId == organizationId && !t.IsDeleted && t.Name == name &&
            (excludeTemplateId == null || t.Id != excludeTemplateId.Value), ct);
}
