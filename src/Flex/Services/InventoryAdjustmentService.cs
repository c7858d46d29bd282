using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>Stock-level actions — adjust a template's count per location, or move units between
/// locations — with journalled change rows and a whole-batch rollback.</summary>
/// <remarks>
/// <para><b>Journal.</b> Adjustments are reported in the <b>item</b> change log. Added units go through
/// <c>IItemMaterializationService.CreateInventoryItemsAsync</c>; when a reason is given, each added unit also
/// gets an <c>Updated</c> row prefixed with the delta. Removed units get a delta-prefixed <c>Deleted</c> row
/// each, and moved units a <c>LocationChanged</c> row (from→to) carrying the reason.</para>
/// <para><b>Removal.</b> Removal is a soft delete (<c>IsDeleted</c> / <c>UpdatedAt</c>).</para>
/// <para><b>Batches.</b> <see cref="ApplyBatchAsync"/> validates every operation first, then runs them in a
/// transaction on relational databases (elsewhere every operation saves independently). On failure the
/// transaction is rolled back, the change tracker cleared, and the failing operation index (0-based) named
/// in the result.</para>
/// </remarks>
public sealed class InventoryAdjustmentService : IInventoryAdjustmentService
{
    /// <summary>Max units one stock operation may change. Callers split larger
    /// changes into several operations.</summary>
    public const int MaxUnitsPerCall = 1000;

    /// <summary>Max operations per batch.</summary>
    public const int MaxBatchOperations = 100;

    private readonly ApplicationDbContext _db;
    private readonly IItemMaterializationService _materialization;
    private readonly IChangeLogService _changeLog;
    private readonly IDefaultLocationService _defaultLocation;
    private readonly ILogger<InventoryAdjustmentService> _logger;

    /// <summary>Initializes the adjustment service.</summary>
    public InventoryAdjustmentService(
        ApplicationDbContext db,
        IItemMaterializationService materialization,
        IChangeLogService changeLog,
        IDefaultLocationService defaultLocation,
        ILogger<InventoryAdjustmentService> logger)
    {
        _db = db;
        _materialization = materialization;
        _changeLog = changeLog;
        _defaultLocation = defaultLocation;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<StockChangeResult> AdjustAsync(
        int templateId,
        int? locationId,
        int delta,
        string? reason,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        var (template, fail) = await ResolveTemplateAsync(templateId, actor.OrganizationId, ct);
        if (fail is not null) return fail;
        if (delta == 0)
            return StockChangeResult.Fail(StockChangeOutcome.NothingToDo, "delta must be a non-zero whole number of units.", templateId);
        if (Math.Abs(delta) > MaxUnitsPerCall)
            return StockChangeResult.Fail(StockChangeOutcome.NothingToDo,
                $"delta must be between -{MaxUnitsPerCall} and {MaxUnitsPerCall} units per call; split larger changes into several calls.",
                templateId);

        // No location means the organization's 'No Location' catch-all, seeded on demand.
        var (location, locationFail) = await ResolveLocationAsync(locationId, actor.OrganizationId, "locationId", templateId, ct);
        if (locationFail is not null) return locationFail;

        // A blank or whitespace-only reason counts as none. Otherwise it is trimmed before
        // journalling.
        var note = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (delta > 0)
        {
            // Create via the materialization path (no PO attribution).
            var created = await _materialization.CreateInventoryItemsAsync(new CreateInventoryItemsRequest
            {
                ItemTemplateId = template.Id,
                Quantity = delta,
                LocationId = location.Id
            }, actor, ct);

            // Both the status and the response flag must report success. If either fails, the
            // adjustment stops before any journal rows are written.
            if (created.Status != MaterializationResultStatus.Ok || !created.Response.Success)
            {
                // The detailed reason is only logged; the caller gets a fixed message. Errors,
                // when present, take the place of Message.
                var why = created.Response.Errors is { Count: > 0 }
                    ? string.Join(" ", created.Response.Errors)
                    : created.Response.Message;
                _logger.LogError("Stock adjustment +{Delta} on template {TemplateId} failed: {Why}", delta, templateId, why);
                return StockChangeResult.Fail(StockChangeOutcome.SaveFailed, "The stock could not be added.", templateId);
            }

            // Only when a reason was given, attach a row per unit that states the adjustment, the amount, and why.
            if (note is not null)
            {
                // Each created unit is reloaded by id for the journal. An id that no longer
                // resolves gets no row.
                foreach (var id in created.Response.CreatedItemIds)
                {
                    var unit = await _db.Items.FirstOrDefaultAsync(i => i.Id == id, ct);
                    if (unit is not null)
                        await _changeLog.LogItemChangeAsync(unit, ChangeType.Updated, actor.Id, null,
                            $"Stock adjustment +{delta}: {note}");
                }
            }

            return new StockChangeResult
            {
                Outcome = StockChangeOutcome.Success,
                TemplateId = template.Id,
                LocationId = location.Id,
                LocationName = location.Name,
                AffectedItemIds = created.Response.CreatedItemIds,
                Message = $"Added {delta} x '{template.Name}' to '{location.Name}'."
            };
        }

        // delta is negative here, so wanted runs from 1 to MaxUnitsPerCall.
        var wanted = -delta;
        var rows = await AvailableRowsAsync(template.Id, location.Id, ct);
        // Removal is all or nothing. With 3 on hand and a delta of -5, nothing is removed and
        // available reports 3.
        if (rows.Count < wanted)
            return StockChangeResult.Fail(StockChangeOutcome.InsufficientStock,
                $"Only {rows.Count} unit(s) of '{template.Name}' are available at '{location.Name}'; cannot remove {wanted}.",
                templateId, available: rows.Count);

        // Rows arrive ordered by UnitsConsumed, then CreatedAt, then Id, so removal takes the
        // least-consumed units first and, among equals, the oldest. Removing 2 from units consumed
        // 0, 0 and 3 takes the two at 0.
        var removed = rows.Take(wanted).ToList();
        var saved = false;
        try
        {
            var now = DateTime.UtcNow;
            foreach (var unit in removed)
            {
                unit.IsDeleted = true;
                unit.UpdatedAt = now;
            }
            await _db.SaveChangesAsync(ct);
            // Outside a batch's transaction the save is final, whatever the journal rows do.
            saved = _db.Database.CurrentTransaction is null;
            // Removals journal one row per unit, after the save.
            foreach (var unit in removed)
                await _changeLog.LogItemChangeAsync(unit, ChangeType.Deleted, actor.Id, null,
                    note is null ? $"Stock adjustment {delta}" : $"Stock adjustment {delta}: {note}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stock adjustment {Delta} on template {TemplateId} at location {LocationId} failed.", delta, templateId, location.Id);
            // Once saved for good, the units are removed; only their journal rows are missing.
            if (!saved) return StockChangeResult.Fail(StockChangeOutcome.SaveFailed, "The stock could not be removed.", templateId);
        }

        return new StockChangeResult
        {
            Outcome = StockChangeOutcome.Success,
            TemplateId = template.Id,
            LocationId = location.Id,
            LocationName = location.Name,
            AffectedItemIds = removed.Select(r => r.Id).ToList(),
            Message = $"Removed {wanted} x '{template.Name}' from '{location.Name}'."
        };
    }

    /// <inheritdoc />
    public async Task<StockChangeResult> MoveAsync(
        int templateId,
        int fromLocationId,
        int? toLocationId,
        int quantity,
        string? reason,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        var (template, fail) = await ResolveTemplateAsync(templateId, actor.OrganizationId, ct);
        if (fail is not null) return fail;
        if (quantity <= 0)
            return StockChangeResult.Fail(StockChangeOutcome.NothingToDo, "quantity must be a positive whole number of units.", templateId);
        if (quantity > MaxUnitsPerCall)
            return StockChangeResult.Fail(StockChangeOutcome.NothingToDo,
                $"quantity must be at most {MaxUnitsPerCall} units per call; split larger moves into several calls.",
                templateId);

        // Job sites are refused as a source as well as a destination.
        var (source, sourceFail) = await ResolveLocationAsync(fromLocationId, actor.OrganizationId, "fromLocationId", templateId, ct);
        if (sourceFail is not null) return sourceFail;
        // An omitted destination means the 'No Location' catch-all, seeded when the organization has none yet.
        var (destination, destinationFail) = await ResolveLocationAsync(toLocationId, actor.OrganizationId, "toLocationId", templateId, ct);
        if (destinationFail is not null) return destinationFail;
        // Compared after resolution, so an omitted destination that resolves to the catch-all is
        // also refused when the source is that catch-all.
        if (source.Id == destination.Id)
            return StockChangeResult.Fail(StockChangeOutcome.NothingToDo,
                $"Source and destination are both '{source.Name}'. Nothing moved.", templateId);

        var rows = await AvailableRowsAsync(template.Id, source.Id, ct);
        if (rows.Count < quantity)
            return StockChangeResult.Fail(StockChangeOutcome.InsufficientStock,
                $"Only {rows.Count} unit(s) of '{template.Name}' are available at '{source.Name}'; cannot move {quantity}.",
                templateId, available: rows.Count);

        // Same order as removal: the least-consumed units move first, then the oldest.
        var moved = rows.Take(quantity).ToList();
        var note = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        var saved = false;
        try
        {
            var now = DateTime.UtcNow;
            foreach (var unit in moved)
            {
                unit.LocationId = destination.Id;
                unit.UpdatedAt = now;
            }
            await _db.SaveChangesAsync(ct);
            // Outside a batch's transaction the save is final, whatever the journal rows do.
            saved = _db.Database.CurrentTransaction is null;
            // One row per unit, after the save.
            foreach (var unit in moved)
                await _changeLog.LogItemChangeAsync(unit, ChangeType.LocationChanged, actor.Id, null, note,
                    oldLocationId: source.Id, newLocationId: destination.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stock move of {Quantity} x template {TemplateId} from {From} to {To} failed.",
                quantity, templateId, source.Id, destination.Id);
            // Once saved for good, the units are moved; only their journal rows are missing.
            if (!saved) return StockChangeResult.Fail(StockChangeOutcome.SaveFailed, "The stock could not be moved.", templateId);
        }

        // LocationId and LocationName describe the source; the destination has its own fields.
        return new StockChangeResult
        {
            Outcome = StockChangeOutcome.Success,
            TemplateId = template.Id,
            LocationId = source.Id,
            LocationName = source.Name,
            DestinationLocationId = destination.Id,
            DestinationLocationName = destination.Name,
            AffectedItemIds = moved.Select(r => r.Id).ToList(),
            Message = $"Moved {quantity} x '{template.Name}' from '{source.Name}' to '{destination.Name}'."
        };
    }

    /// <inheritdoc />
    public async Task<StockBatchResult> ApplyBatchAsync(
        IReadOnlyList<StockBatchOperation> operations,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        if (operations is null || operations.Count == 0)
            return StockBatchResult.Fail(StockChangeOutcome.NothingToDo, "operations must contain at least one entry.");
        if (operations.Count > MaxBatchOperations)
            return StockBatchResult.Fail(StockChangeOutcome.NothingToDo,
                $"A batch holds at most {MaxBatchOperations} operations; split it into several calls.");

        // Longs keep Math.Abs and the sum clear of int overflow. Negative move quantities count as
        // zero here and are refused per operation below. Removals and additions both add to the
        // total, so +600 and -500 make 1100 units and are refused even though the net is +100.
        // Because the total is capped at MaxUnitsPerCall, no single operation can pass this check
        // and then exceed the per-call limit.
        var requestedUnits = operations.Sum(o => o.Action == StockBatchAction.Adjust ? Math.Abs((long)o.Delta) : Math.Max(0, (long)o.Quantity));
        if (requestedUnits > MaxUnitsPerCall)
            return StockBatchResult.Fail(StockChangeOutcome.NothingToDo,
                $"A batch changes at most {MaxUnitsPerCall} units in total ({requestedUnits} requested); split it into several calls.");

        // In-batch net changes per template::location: each pair's DB count is queried at most once no matter how
        // many operations hit it, and validation sees the running total (a prior removal counts against a later one).
        var running = new Dictionary<(int TemplateId, int LocationId), int>();
        // Returns the projected count for a template::location pair. The first call reads the
        // database. Later calls return whatever the validation loop last stored, so additions,
        // removals and arrivals from earlier operations in the batch are already applied.
        async Task<int> AvailableAsync(int templateId, int locationId)
        {
            if (!running.TryGetValue((templateId, locationId), out var count))
            {
                // This filter has to match AvailableRowsAsync. If they drift, validation and the
                // real calls disagree about what is available, and a validated batch can fail
                // partway through the run.
                count = await _db.Items.CountAsync(i => i.TemplateId == templateId && i.LocationId == locationId
                    && !i.IsDeleted && !i.IsInTransit, ct);
                running[(templateId, locationId)] = count;
            }

            return count;
        }

        // Validation stops at the first failing operation and reports its 0-based index. The real
        // calls only start once every operation has passed.
        for (var index = 0; index < operations.Count; index++)
        {
            var op = operations[index];

            // Prefixes the message with the operation index, e.g. "operations[3]: ...".
            StockBatchResult Failed(StockChangeResult r) => StockBatchResult.Fail(
                r.Outcome, $"operations[{index}]: {r.Message}", index);

            // Execution treats every action other than Adjust as a move, so this is the only place
            // an undefined numeric action is refused.
            if (!Enum.IsDefined(op.Action))
                return Failed(StockChangeResult.Fail(StockChangeOutcome.NothingToDo, "action must be Adjust or Move.", op.TemplateId));

            var (template, templateFail) = await ResolveTemplateAsync(op.TemplateId, actor.OrganizationId, ct);
            if (templateFail is not null) return Failed(templateFail);

            Location location;
            if (op.Action == StockBatchAction.Adjust)
            {
                if (op.Delta == 0)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.NothingToDo, "delta must be a non-zero whole number of units.", op.TemplateId));
                var (resolved, f) = await ResolveLocationAsync(op.LocationId, actor.OrganizationId, "locationId", op.TemplateId, ct);
                if (f is not null) return Failed(f);
                location = resolved;

                var available = await AvailableAsync(template.Id, location.Id);
                if (op.Delta < 0 && available < -op.Delta)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.InsufficientStock,
                        $"Only {available} unit(s) of '{template.Name}' would be available at '{location.Name}'; cannot remove {-op.Delta}.",
                        op.TemplateId, available: available));

                // A positive delta needs no check, but its count is still stored so later removals
                // can use the added units. Example: with 0 on hand, +2 then -2 at the same place
                // passes; -2 alone would fail with "Only 0 unit(s)".
                running[(template.Id, location.Id)] = available + op.Delta;
            }
            else
            {
                if (op.Quantity <= 0)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.NothingToDo, "quantity must be a positive whole number of units.", op.TemplateId));
                // A move needs an explicit source, unlike an adjustment, which falls back to the
                // catch-all. The execution pass reads LocationId.Value on the strength of this
                // check.
                if (op.LocationId is null)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.LocationNotFound, "fromLocationId is required for a move.", op.TemplateId));
                var (resolved, f) = await ResolveLocationAsync(op.LocationId, actor.OrganizationId, "fromLocationId", op.TemplateId, ct);
                if (f is not null) return Failed(f);
                location = resolved;
                // Arrivals count too: a later operation drawing from this move's destination sees the units moved in.
                var (toLocation, toLocationFail) = await ResolveLocationAsync(op.ToLocationId, actor.OrganizationId, "toLocationId", op.TemplateId, ct);
                if (toLocationFail is not null) return Failed(toLocationFail);
                if (location.Id == toLocation.Id)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.NothingToDo, $"Source and destination are both '{location.Name}'. Nothing moved.", op.TemplateId));

                var available = await AvailableAsync(template.Id, location.Id);
                if (available < op.Quantity)
                    return Failed(StockChangeResult.Fail(StockChangeOutcome.InsufficientStock,
                        $"Only {available} unit(s) of '{template.Name}' would be available at '{location.Name}'; cannot move {op.Quantity}.",
                        op.TemplateId, available: available));

                running[(template.Id, location.Id)] = available - op.Quantity;
                // Example: A holds 5 and B holds 1. Moving 3 from A to B leaves A at 2 and B at 4,
                // so a following Adjust -4 at B validates and leaves B at 0.
                running[(template.Id, toLocation.Id)] = await AvailableAsync(template.Id, toLocation.Id) + op.Quantity;
            }
        }

        // All operations passed the same availability rules the real calls enforce, so the run below
        // is expected to succeed; the transaction undoes everything if one still fails.
        var transaction = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;
        try
        {
            var results = new List<StockChangeResult>(operations.Count);
            try
            {
                // Each operation runs through the public call, so every per-call rule is checked
                // again against the database as earlier operations in the same transaction left
                // it.
                for (var index = 0; index < operations.Count; index++)
                {
                    var op = operations[index];
                    var result = op.Action == StockBatchAction.Adjust
                        ? await AdjustAsync(op.TemplateId, op.LocationId, op.Delta, op.Reason, actor, ct)
                        : await MoveAsync(op.TemplateId, op.LocationId!.Value, op.ToLocationId, op.Quantity, op.Reason, actor, ct);

                    if (result.Outcome != StockChangeOutcome.Success)
                    {
                        // Without a transaction, the operations before this index have already
                        // been saved by their own calls and remain saved. The result still names
                        // the failing index.
                        if (transaction is not null) await transaction.RollbackAsync(ct);
                        // Entities from the rolled-back operations must not linger in the caller's context.
                        _db.ChangeTracker.Clear();
                        _logger.LogWarning("Stock batch rolled back at entry {Index}: {Message}", index, result.Message);
                        return StockBatchResult.Fail(result.Outcome, $"operations[{index}]: {result.Message}", index);
                    }

                    results.Add(result);
                }
            }
            catch
            {
                // An exception leaves the transaction uncommitted, and disposing it in finally
                // discards its work. The tracker is cleared for the same reason as on the failure
                // path above.
                _db.ChangeTracker.Clear();
                throw;
            }

            // The commit happens only after every operation has returned Success.
            if (transaction is not null) await transaction.CommitAsync(ct);
            return new StockBatchResult
            {
                Outcome = StockChangeOutcome.Success,
                Message = $"Applied {results.Count} stock operation(s).",
                Results = results
            };
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    /// <summary>Loads the template in the caller's organization, mapping the three
    /// not-really-stock-holding flavors (misc, parent, sub-unit) to refusals.</summary>
    private async Task<(ItemTemplate? Template, StockChangeResult? Fail)> ResolveTemplateAsync(
        int templateId, int organizationId, CancellationToken ct)
    {
        // Drafts, soft-deleted templates and templates of other organizations all come back as
        // TemplateNotFound.
        var template = await _db.ItemTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t =>
                t.Id == templateId
                && t.OrganizationId == organizationId
                && !t.IsDeleted
                && !t.IsDraft, ct);

        if (template is null)
            return (null, StockChangeResult.Fail(StockChangeOutcome.TemplateNotFound, "The requested item does not exist.", templateId));
        // The checks run in this order, so a template carrying several flags gets the misc message
        // first, then parent, then sub-unit.
        if (template.IsMiscItem)
            return (null, StockChangeResult.Fail(StockChangeOutcome.TemplateHoldsNoStock,
                "Misc items don't track inventory — add them directly to a job instead.", templateId));
        if (template.IsParentTemplate)
            return (null, StockChangeResult.Fail(StockChangeOutcome.TemplateHoldsNoStock,
                "Parent items are grouping shells and can't have inventory. Adjust one of its items instead.", templateId));
        if (template.IsSubUnit)
            return (null, StockChangeResult.Fail(StockChangeOutcome.TemplateHoldsNoStock,
                "Sub-unit items never hold stock — adjust the parent item instead.", templateId));

        return (template, null);
    }

    /// <summary>Loads a location in the caller's organization, refusing job sites (stock reaches
    /// them through jobs and transfers, not adjustments). A null <paramref name="locationId"/> falls back to the
    /// organization's 'No Location' catch-all (seeded on demand) without refusal; the job-site check never
    /// fires for that default — only an explicit <paramref name="locationId"/> can name one.</summary>
    private async Task<(Location? Location, StockChangeResult? Fail)> ResolveLocationAsync(
        int? locationId, int organizationId, string field, int templateId, CancellationToken ct)
    {
        if (locationId is null)
        {
            var fallback = await _defaultLocation.GetOrCreateNoLocationAsync(organizationId);
            return (fallback, null);
        }

        // LocationType is loaded only for the job-site check below.
        var location = await _db.Locations.AsNoTracking()
            .Include(l => l.LocationType)
            .FirstOrDefaultAsync(l => l.Id == locationId.Value && l.OrganizationId == organizationId && !l.IsDeleted, ct);

        if (location is null)
            return (null, StockChangeResult.Fail(StockChangeOutcome.LocationNotFound,
                $"{field}: no location with id {locationId.Value} exists in your organization.", templateId));
        // A location with no type is not treated as a job site.
        if (location.LocationType?.IsJobSite == true)
            return (null, StockChangeResult.Fail(StockChangeOutcome.LocationIsJobSite,
                $"{field}: '{location.Name}' is a job site. Stock reaches job sites through jobs and transfers, not adjustments.", templateId));

        return (location, null);
    }

    /// <summary>The template's usable units at a location: not deleted, not in transit.</summary>
    private Task<List<Item>> AvailableRowsAsync(int templateId, int locationId, CancellationToken ct)
        => _db.Items
            .Where(i => i.TemplateId == templateId && i.LocationId == locationId && !i.IsDeleted && !i.IsInTransit)
            .OrderBy(i => i.UnitsConsumed)
            .ThenBy(i => i.CreatedAt)
            .ThenBy(i => i.Id)
            .ToListAsync(ct);
}
