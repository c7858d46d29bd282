/*
 * Turns an existing item template's sold-by-units setting on or off. Saving checks the parent and
 * the request, then finds or creates one sub-unit child template linked through the parent's
 * SyncId. Inside one transaction it writes the child's Unit Price property and the parent's unit
 * fields, then logs the result. Once any location transfer item points at the child, the
 * units-per-item count is frozen. Disabling only clears the parent's flag and leaves the child,
 * its price and the parent's unit fields in place, so a later save reuses them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

/// <summary>
/// Adds / turns off "sold by units" on an existing plain item as an in-place
/// config change, using the sub-unit model.
/// </summary>
public class SubUnitConfigService : ISubUnitConfigService
{
    private readonly ApplicationDbContext _context;
    private readonly ISubUnitStockService _subUnits;
    private readonly ILogger<SubUnitConfigService> _logger;

    public SubUnitConfigService(
        ApplicationDbContext context, ISubUnitStockService subUnits, ILogger<SubUnitConfigService> logger)
    {
        _context = context;
        _subUnits = subUnits;
        _logger = logger;
    }

    public async Task<SubUnitConfigResult> SaveSubUnitAsync(
        SaveSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // The lookup is limited to the actor's organization, so a template from another
        // organization reports Item not found.
        var parent = await _context.ItemTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.OrganizationId == actor.OrganizationId, ct);
        if (parent == null)
            return SubUnitConfigResult.Fail("Item not found");

        if (parent.IsMiscItem)
            return SubUnitConfigResult.Fail("Misc items don't track inventory and can't be sold by units.");
        if (parent.IsParentTemplate)
            return SubUnitConfigResult.Fail("Parent items are grouping shells and can't be sold by units.");
        // A template that is already linked to a parent as its sub-unit is rejected, so sub-units
        // never chain through this method.
        if (parent.SubUnitParentTemplateSyncId.HasValue)
            return SubUnitConfigResult.Fail("A sub-unit item can't itself be sold by units.");

        // Null becomes empty and both names are trimmed before the length checks, so a
        // whitespace-only name fails as required and the limits count trimmed characters.
        var unitName = (request.UnitName ?? string.Empty).Trim();
        var childName = (request.ChildName ?? string.Empty).Trim();
        if (unitName.Length == 0)
            return SubUnitConfigResult.Fail("Unit name is required.");
        if (unitName.Length > 50)
            return SubUnitConfigResult.Fail("Unit name must be 50 characters or fewer.");
        if (request.UnitPrice < 0)
            return SubUnitConfigResult.Fail("Price per unit can't be negative.");
        if (childName.Length == 0)
            return SubUnitConfigResult.Fail("Sub-unit name is required.");
        if (childName.Length > 100)
            return SubUnitConfigResult.Fail("Sub-unit name must be 100 characters or fewer.");

        // Find the parent's existing sub-unit (re-runnable config change).
        var child = await _context.ItemTemplates.IgnoreQueryFilters()
            .Include(t => t.Properties)
            .Where(t => t.SubUnitParentTemplateSyncId == parent.SyncId && t.OrganizationId == parent.OrganizationId)
            .OrderBy(t => t.IsDeleted)
            .ThenBy(t => t.Id)
            .FirstOrDefaultAsync(ct);

        // The child lookup ignores query filters, so a soft-deleted child is found too. Ordering
        // by IsDeleted puts live rows first, then the lowest Id. The lock is set only when a child
        // exists and any transfer item references it.
        var conversionLocked = child != null &&
                               await _context.LocationTransferItems.AnyAsync(ti => ti.ItemTemplateId == child.Id, ct);
        // Example: with 12 stored and the lock set, a request for 10 fails and a request for 12
        // passes. When the lock is set but no count is stored, neither this check nor the minimum
        // of 2 applies.
        if (conversionLocked && parent.UnitsPerParent.HasValue && request.UnitsPerParent != parent.UnitsPerParent.Value)
            return SubUnitConfigResult.Fail(
                $"Units per item is locked at {parent.UnitsPerParent} because units have already been sold.");
        if (!conversionLocked && request.UnitsPerParent < 2)
            return SubUnitConfigResult.Fail("Units per item must be at least 2.");

        // Creating the child, writing the price property and setting the parent's fields commit
        // together; the catch rolls all of them back.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            var now = DateTime.UtcNow;

            if (child == null)
            {
                child = new ItemTemplate
                {
                    Name = childName,
                    OrganizationId = actor.OrganizationId,
                    SubUnitParentTemplateSyncId = parent.SyncId,
                    IsNameOverwritten = true,
                    IsDraft = false,
                    CreatedAt = now,
                    SyncId = Guid.NewGuid(),
                    RowVersion = new byte[8]
                };
                _context.ItemTemplates.Add(child);
                // The new child is saved early so it has its Id before the price property below
                // stores that Id as ItemTemplateId.
                await _context.SaveChangesAsync(ct);
            }
            else
            {
                child.Name = childName;
                // Clearing IsDeleted revives a soft-deleted child that the lookup returned.
                child.IsDeleted = false;
                child.IsDraft = false;
                child.UpdatedAt = now;
            }

            // Properties may be null, so it is null-checked. With no Unit Price row a new one is
            // added; otherwise the existing row is overwritten in place.
            var priceProp = child.Properties?.FirstOrDefault(p => p.PropertyName == "Unit Price");
            // The price is formatted with two decimals, e.g. 3.5 becomes 3.50.
            var priceString = request.UnitPrice.ToString("F2");
            if (priceProp == null)
            {
                _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                {
                    ItemTemplateId = child.Id,
                    ItemTemplateSyncId = child.SyncId,
                    PropertyName = "Unit Price",
                    PropertyValue = priceString,
                    DataType = PropertyDataType.Number,
                    IsLocalProperty = false,
                    IsOverwritten = true,
                    SyncId = Guid.NewGuid()
                });
            }
            else
            {
                priceProp.PropertyValue = priceString;
                priceProp.DataType = PropertyDataType.Number;
                priceProp.IsLocalProperty = false;
                priceProp.IsOverwritten = true;
            }

            parent.SellByUnits = true;
            // While the lock is set the stored count is kept; otherwise the request's count is
            // taken.
            parent.UnitsPerParent = conversionLocked && parent.UnitsPerParent.HasValue
                ? parent.UnitsPerParent
                : request.UnitsPerParent;
            parent.UnitName = unitName;
            parent.UpdatedAt = now;

            // This save persists the price property, the child edits and the parent fields before
            // the commit.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            _logger.LogInformation(
                "User {UserId} set sell-by-units on template {ParentId}: {Units} {Unit} per item, child {ChildId} @ {Price}",
                actor.Id, parent.Id, parent.UnitsPerParent, parent.UnitName, child.Id, priceString);
            return SubUnitConfigResult.SavedOk(child.Id);
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Error saving sub-unit configuration for template {TemplateId}", request.TemplateId);
            // The exception message is returned to the caller inside the failure result.
            return SubUnitConfigResult.Fail($"Error saving sub-unit configuration: {ex.Message}");
        }
    }

    public async Task<SubUnitConfigResult> DisableSubUnitAsync(
        DisableSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        var parent = await _context.ItemTemplates.FirstOrDefaultAsync(
            t => t.Id == request.TemplateId && t.OrganizationId == actor.OrganizationId, ct);
        if (parent == null)
            return SubUnitConfigResult.Fail("Item not found");

        // Only the flag is cleared. When it is already off, nothing is saved and success is still
        // returned, so the call can be repeated.
        if (parent.SellByUnits)
        {
            parent.SellByUnits = false;
            parent.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);
            _logger.LogInformation(
                "User {UserId} turned sell-by-units off for template {ParentId}", actor.Id, parent.Id);
        }
        return SubUnitConfigResult.DisabledOk();
    }
}
