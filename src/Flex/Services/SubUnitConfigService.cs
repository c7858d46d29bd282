/*
 * Turns selling by units on or off for an item template. SaveSubUnitAsync checks the parent and
 * the request, then finds or creates the single child template linked through the parent's SyncId.
 * Inside one transaction it sets the child's "Unit Price" property and records the unit count and
 * unit name on the parent. DisableSubUnitAsync only clears the parent's switch and leaves the
 * child and its stock in place. Both methods look up the parent within the actor's organization,
 * so an item from another organization reads as not found.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

public class SubUnitConfigService : ISubUnitConfigService
{
    private readonly ApplicationDbContext _context;
    private readonly ISubUnitStockService _subUnits;
    private readonly ILogger<SubUnitConfigService> _logger;

    public SubUnitConfigService(
        ApplicationDbContext context,
        ISubUnitStockService subUnits,
        ILogger<SubUnitConfigService> logger)
    {
        _context = context;
        _subUnits = subUnits;
        _logger = logger;
    }

    public async Task<SubUnitConfigResult> SaveSubUnitAsync(SaveSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // Filtering by the actor's OrganizationId here is what stops one organization from
        // configuring another's item; the same organization is then used for the child lookup and
        // insert.
        var parent = await _context.ItemTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.OrganizationId == actor.OrganizationId, ct);
        if (parent == null)
            return SubUnitConfigResult.Fail("Item not found");
        if (parent.IsMiscItem)
            return SubUnitConfigResult.Fail("Misc items don't track inventory and can't be sold by units.");
        if (parent.IsParentTemplate)
            return SubUnitConfigResult.Fail("Parent items are grouping shells and can't be sold by units.");
        // A template that already points at a parent is itself a child, so nesting sub-units is
        // refused.
        if (parent.SubUnitParentTemplateSyncId is not null)
            return SubUnitConfigResult.Fail("A sub-unit item can't itself be sold by units.");

        // Null names become empty strings, so they fail the required checks below, and length
        // limits apply to the trimmed text, e.g. "  Slice  " counts as 5 characters.
        string unitName = (request.UnitName ?? string.Empty).Trim();
        string childName = (request.ChildName ?? string.Empty).Trim();

        if (unitName.Length == 0)
            return SubUnitConfigResult.Fail("Unit name is required.");
        if (unitName.Length > 50)
            return SubUnitConfigResult.Fail("Unit name must be 50 characters or fewer.");
        if (request.UnitPrice < 0m)
            return SubUnitConfigResult.Fail("Price per unit can't be negative.");
        if (childName.Length == 0)
            return SubUnitConfigResult.Fail("Sub-unit name is required.");
        if (childName.Length > 100)
            return SubUnitConfigResult.Fail("Sub-unit name must be 100 characters or fewer.");

        // IgnoreQueryFilters: a soft-deleted sub-unit for the same parent must
        // be resurrected in place — inserting a second one would leave stock
        // orphaned on the deleted row.
        var child = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Include(t => t.Properties)
            .Where(t => t.SubUnitParentTemplateSyncId == parent.SyncId && t.OrganizationId == parent.OrganizationId)
            .OrderBy(t => t.IsDeleted)
            .ThenBy(t => t.Id)
            .FirstOrDefaultAsync(ct);

        // Units already sold pin down the conversion — changing it would
        // retroactively reprice every container holding those units.
        bool locked = child != null && await _context.LocationTransferItems
            .AnyAsync(ti => ti.ItemTemplateId == child.Id, ct);
        // Once the child has sold units, only the stored count is accepted: locked at 6, a request
        // of 8 fails and a request of 6 passes. If the parent has no stored count yet, the
        // requested value is taken as is, because the minimum check below only runs when unlocked.
        if (locked && parent.UnitsPerParent is int current && request.UnitsPerParent != current)
            return SubUnitConfigResult.Fail(
                $"Units per item is locked at {parent.UnitsPerParent} because units have already been sold.");
        // For example, 1 fails and 2 passes.
        if (!locked && request.UnitsPerParent < 2)
            return SubUnitConfigResult.Fail("Units per item must be at least 2.");

        // await using disposes the transaction on every exit path, including the early returns
        // inside the try block.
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
                // Saving here gives the new child its database Id, which the Unit Price property
                // row below needs as its foreign key; this save still belongs to the open
                // transaction.
                _context.ItemTemplates.Add(child);
                await _context.SaveChangesAsync(ct);
            }
            else
            {
                child.Name = childName;
                // Clearing IsDeleted revives a soft-deleted child in place. Because the lookup
                // orders non-deleted rows first, a live child is always chosen over a deleted one.
                child.IsDeleted = false;
                child.IsDraft = false;
                child.UpdatedAt = now;
            }

            // A newly created child has no loaded Properties, so this yields null and a fresh
            // property row is added instead of an update.
            var priceProp = child.Properties?.FirstOrDefault(p => p.PropertyName == "Unit Price");
            // Formats with exactly two decimals, for example 1.5 becomes "1.50", using the current
            // culture's decimal separator.
            string priceValue = request.UnitPrice.ToString("F2");
            if (priceProp == null)
            {
                _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                {
                    ItemTemplateId = child.Id,
                    ItemTemplateSyncId = child.SyncId,
                    PropertyName = "Unit Price",
                    PropertyValue = priceValue,
                    DataType = PropertyDataType.Number,
                    IsLocalProperty = false,
                    IsOverwritten = true,
                    SyncId = Guid.NewGuid()
                });
            }
            else
            {
                priceProp.PropertyValue = priceValue;
                priceProp.DataType = PropertyDataType.Number;
                priceProp.IsLocalProperty = false;
                priceProp.IsOverwritten = true;
            }

            parent.SellByUnits = true;
            // While locked, the stored count is kept even though the request passed the equality
            // check, so the saved value never changes once units have been sold.
            parent.UnitsPerParent = locked && parent.UnitsPerParent.HasValue ? parent.UnitsPerParent : request.UnitsPerParent;
            parent.UnitName = unitName;
            parent.UpdatedAt = now;

            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            _logger.LogInformation(
                "User {UserId} set sell-by-units on template {ParentId}: {Units} {Unit} per item, child {ChildId} @ {Price}",
                actor.Id, parent.Id, parent.UnitsPerParent, parent.UnitName, child.Id, priceValue);

            return SubUnitConfigResult.SavedOk(child.Id);
        }
        catch (Exception ex)
        {
            // Rolling back also undoes the child insert saved earlier, since that save ran inside
            // this transaction.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Error saving sub-unit configuration for template {TemplateId}", request.TemplateId);
            return SubUnitConfigResult.Fail($"Error saving sub-unit configuration: {ex.Message}");
        }
    }

    public async Task<SubUnitConfigResult> DisableSubUnitAsync(DisableSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        var parent = await _context.ItemTemplates
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.OrganizationId == actor.OrganizationId, ct);
        if (parent == null)
            return SubUnitConfigResult.Fail("Item not found");

        // Turn-off only: the child keeps its stock and rows, so nothing is
        // written except the switch itself.
        if (parent.SellByUnits)
        {
            // Nothing is saved when the switch is already off.
            parent.SellByUnits = false;
            parent.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "User {UserId} turned sell-by-units off for template {ParentId}", actor.Id, parent.Id);
        }

        // Success is returned whether or not the switch was on, so calling this twice gives the
        // same result.
        return SubUnitConfigResult.DisabledOk();
    }
}
