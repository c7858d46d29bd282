using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Flex.Core.Interfaces;
using Flex.Core.Models.Requests;
using Flex.Core.Models.Responses;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for synchronizing data between branch stores and the main server
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Applies a single LocationTransferItem from a pull response directly to the database.
    /// </summary>
    private async Task<bool> ApplyLocationTransferItemAsync(
        SyncEntityData entityData,
        CancellationToken cancellationToken)
    {
        // This lookup does not ignore query filters, unlike FindExistingForPullAsync, so it sees
        // only rows that pass the LocationTransferItems filters.
        var existing = await _context.LocationTransferItems
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;

        // Parse FK Guids
        var transferSyncId = GetGuidFromData(data, "transferSyncId");
        var itemSyncId = GetGuidFromData(data, "itemSyncId");
        var itemTemplateSyncId = GetGuidFromData(data, "itemTemplateSyncId");
        var destinationLocationSyncId = GetGuidFromData(data, "destinationLocationSyncId");
        var destinationWaypointSyncId = GetGuidFromData(data, "destinationWaypointSyncId");
        var salesOrderItemSyncId = GetGuidFromData(data, "salesOrderItemSyncId");
        var jobItemSyncId = GetGuidFromData(data, "jobItemSyncId");

        // Resolve FKs to local IDs
        var transferId = await ResolveSyncIdToLocalIdAsync<LocationTransferLog>(
            transferSyncId, _context.LocationTransferLogs, cancellationToken);
        var itemId = await ResolveSyncIdToLocalIdAsync<Item>(
            itemSyncId, _context.Items.IgnoreQueryFilters(), cancellationToken);
        var lineTemplateId = await ResolveSyncIdToLocalIdAsync<ItemTemplate>(
                itemTemplateSyncId, _context.ItemTemplates.IgnoreQueryFilters(), cancellationToken);
        var destinationLocationId = await ResolveSyncIdToLocalIdAsync<Location>(
            destinationLocationSyncId, _context.Locations.IgnoreQueryFilters(), cancellationToken);
        var destinationWaypointId = await ResolveSyncIdToLocalIdAsync<TransferWaypoint>(
            destinationWaypointSyncId, _context.TransferWaypoints, cancellationToken);
        var salesOrderItemId = await ResolveSyncIdToLocalIdAsync<SalesOrderItem>(
            salesOrderItemSyncId, _context.SalesOrderItems, cancellationToken);
        var jobItemId = await ResolveSyncIdToLocalIdAsync<JobItem>(
            jobItemSyncId, _context.JobItems.IgnoreQueryFilters(), cancellationToken);

        // Resolve User FKs (ScannedById, FailedById are string local IDs resolved from GUID syncIds)
        var scannedBySyncId = GetGuidFromData(data, "scannedBySyncId");
        var failedBySyncId = GetGuidFromData(data, "failedBySyncId");
        var scannedById = await ResolveUserSyncIdToLocalIdAsync(scannedBySyncId, cancellationToken);
        var failedById = await ResolveUserSyncIdToLocalIdAsync(failedBySyncId, cancellationToken);

        // All foreign keys are resolved before the stale-version check, so a skipped row still
        // costs those lookups.
        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // Update existing
            MapDataToEntity(data, existing);
            // Required keys are changed only when they resolve, so an unknown parent keeps the
            // current link. The nullable keys below are always overwritten, so an unresolved or
            // absent sync id clears them.
            if (transferId.HasValue) existing.LocationTransferLogId = transferId.Value;
            if (itemId.HasValue) existing.ItemId = itemId.Value;
            if (lineTemplateId.HasValue) existing.ItemTemplateId = lineTemplateId.Value;
            existing.DestinationLocationId = destinationLocationId;
            existing.DestinationWaypointId = destinationWaypointId;
            existing.SalesOrderItemId = salesOrderItemId;
            existing.JobItemId = jobItemId;
            // The sync ids are stored next to the local ids, so the raw link is kept even when the
            // local id could not be resolved.
            existing.JobItemSyncId = jobItemSyncId;
            existing.ScannedById = scannedById;
            existing.ScannedBySyncId = scannedBySyncId;
            existing.FailedById = failedById;
            existing.FailedBySyncId = failedBySyncId;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            // Create new
            var entity = new LocationTransferItem();
            MapDataToEntity(data, entity);
            if (transferId.HasValue) entity.LocationTransferLogId = transferId.Value;
            if (itemId.HasValue) entity.ItemId = itemId.Value;
            if (lineTemplateId.HasValue) entity.ItemTemplateId = lineTemplateId.Value;
            entity.DestinationLocationId = destinationLocationId;
            entity.DestinationWaypointId = destinationWaypointId;
            entity.SalesOrderItemId = salesOrderItemId;
            entity.JobItemId = jobItemId;
            entity.JobItemSyncId = jobItemSyncId;
            entity.ScannedById = scannedById;
            entity.ScannedBySyncId = scannedBySyncId;
            entity.FailedById = failedById;
            entity.FailedBySyncId = failedBySyncId;
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            _context.LocationTransferItems.Add(entity);
        }
        return true;
    }

    private async Task<bool> ApplyTransferApprovalAsync(
        SyncEntityData entityData,
        CancellationToken cancellationToken)
    {
        // Each tuple pairs the Guid field in the pulled data with the local int key property and
        // the DbSet that holds the parent rows.
        var fkMappings = new (string GuidField, string IntIdField, object DbSet)[]
        {
            ("transferSyncId", "LocationTransferLogId", _context.LocationTransferLogs),
        };

        return await ApplyEntityWithFKsAsync(
            entityData,
            _context.TransferApprovals,
            fkMappings,
            cancellationToken);
    }

    private Task<bool> ApplyTransferWaypointAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.TransferWaypoints, new (string, string, object)[]
        {
            ("transferSyncId", "LocationTransferLogId", _context.LocationTransferLogs),
            ("locationSyncId", "LocationId", _context.Locations),
        }, ct);

    private Task<bool> ApplyInvoiceLineItemAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.InvoiceLineItems, new (string, string, object)[]
        {
            ("invoiceSyncId", "InvoiceId", _context.Invoices),
            ("jobItemSyncId", "JobItemId", _context.JobItems),
            ("salesOrderItemSyncId", "SalesOrderItemId", _context.SalesOrderItems),
        }, ct);

    private Task<bool> ApplyInvoiceNoteAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.InvoiceNotes, new (string, string, object)[]
        {
            ("invoiceSyncId", "InvoiceId", _context.Invoices),
        }, ct);

    private Task<bool> ApplyInvoicePaymentAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.InvoicePayments, new (string, string, object)[]
        {
            ("invoiceSyncId", "InvoiceId", _context.Invoices),
        }, ct);

    /// <summary>
    /// The second array maps user sync ids to user-id properties, which are resolved separately
    /// from the int keys.
    /// </summary>
    private Task<bool> ApplyPaymentAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.Payments,
            [
                ("invoiceSyncId", "InvoiceId", _context.Invoices),
                ("customerSyncId", "CustomerId", _context.Customers),
                ("jobSyncId", "JobId", _context.Jobs),
                ("salesOrderSyncId", "SalesOrderId", _context.SalesOrders),
                ("refundedPaymentSyncId", "RefundedPaymentId", _context.Payments),
            ],
            [("processedBySyncId", "ProcessedById")], ct);

    private Task<bool> ApplySalesOrderTransferAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.SalesOrderTransfers, new (string, string, object)[]
        {
            ("salesOrderSyncId", "SalesOrderId", _context.SalesOrders),
            ("transferSyncId", "TransferId", _context.LocationTransferLogs),
        }, ct);

    private Task<bool> ApplySalesOrderShipmentAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.SalesOrderShipments,
            [
                ("salesOrderSyncId", "SalesOrderId", _context.SalesOrders),
                ("transferSyncId", "TransferId", _context.LocationTransferLogs),
            ],
            [("createdBySyncId", "CreatedById")], ct);

    private Task<bool> ApplyReceivingSessionAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.ReceivingSessions,
            [
                ("purchaseOrderSyncId", "PurchaseOrderId", _context.PurchaseOrders),
                ("locationSyncId", "LocationId", _context.Locations),
            ],
            [("receivedBySyncId", "ReceivedById")], ct);

    private Task<bool> ApplyJobEstimateOptionMaterialAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimateOptionMaterials, new (string, string, object)[]
        {
            ("estimateOptionSyncId", "EstimateOptionId", _context.JobEstimateOptions),
            ("itemTemplateSyncId", "ItemTemplateId", _context.ItemTemplates),
        }, ct);

    private Task<bool> ApplyJobEstimateOptionLaborAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimateOptionLabors, new (string, string, object)[]
        {
            ("estimateOptionSyncId", "EstimateOptionId", _context.JobEstimateOptions),
            ("laborRateSyncId", "LaborRateId", _context.LaborRates),
        }, ct);

    private Task<bool> ApplyJobEstimateOptionChargeAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimateOptionCharges, new (string, string, object)[]
        {
            ("estimateOptionSyncId", "EstimateOptionId", _context.JobEstimateOptions),
        }, ct);

    private Task<bool> ApplyJobEstimatePreInspectionItemAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimatePreInspectionItems,
            [
                ("jobInspectionSyncId", "JobInspectionId", _context.JobEstimatePreInspections),
            ],
            [("completedBySyncId", "CompletedById")], ct);

    private Task<bool> ApplyJobEstimatePreInspectionSnapshotAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.JobEstimatePreInspectionSnapshots, new (string, string, object)[]
        {
            ("jobInspectionSyncId", "JobInspectionId", _context.JobEstimatePreInspections),
        }, ct);

    private async Task<bool> ApplyCalculationDependencyAsync(
        SyncEntityData entityData,
        CancellationToken cancellationToken)
    {
        var existing = await _context.CalculationDependencies
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        int? propertyReferenceId = null;
        var propRefSyncId = GetGuidFromData(data, "propertyReferenceSyncId");
        // A propertyReferenceSyncId with no local match leaves propertyReferenceId null, and the
        // existing reference is then kept.
        if (propRefSyncId.HasValue)
        {
            var propRef = await _context.CalculationPropertyReferences
                .FirstOrDefaultAsync(x => x.SyncId == propRefSyncId, cancellationToken);
            propertyReferenceId = propRef?.Id;
        }

        var dependentItemId = await ResolveSyncIdToLocalIdAsync<Item>(
            GetGuidFromData(data, "dependentItemSyncId"), _context.Items.IgnoreQueryFilters(), cancellationToken);
        var referencedItemId = await ResolveSyncIdToLocalIdAsync<Item>(
            GetGuidFromData(data, "referencedItemSyncId"), _context.Items.IgnoreQueryFilters(), cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            MapDataToEntity(data, existing);
            // Unresolved keys keep their current values on update and stay at the default on
            // create.
            if (propertyReferenceId.HasValue) existing.PropertyReferenceId = propertyReferenceId.Value;
            if (dependentItemId.HasValue) existing.DependentItemId = dependentItemId.Value;
            if (referencedItemId.HasValue) existing.ReferencedItemId = referencedItemId.Value;
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new CalculationDependency();
            MapDataToEntity(data, entity);
            if (propertyReferenceId.HasValue) entity.PropertyReferenceId = propertyReferenceId.Value;
            if (dependentItemId.HasValue) entity.DependentItemId = dependentItemId.Value;
            if (referencedItemId.HasValue) entity.ReferencedItemId = referencedItemId.Value;
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            _context.CalculationDependencies.Add(entity);
        }
        return true;
    }

    private Task<bool> ApplyReceivedItemAsync(SyncEntityData entityData, CancellationToken ct)
        => ApplyEntityWithFKsAsync(entityData, _context.ReceivedItems, new (string, string, object)[]
        {
            ("receivingSessionSyncId", "ReceivingSessionId", _context.ReceivingSessions),
            ("purchaseOrderItemSyncId", "PurchaseOrderItemId", _context.PurchaseOrderItems),
            ("itemSyncId", "ItemId", _context.Items),
        }, ct);

    /// <summary>
    /// Per-batch existence cache for pull apply. Loads, in chunks of 400 SyncIds, every existing
    /// row of the batch's entity type whose SyncId is in the batch, so that
    /// FindExistingForPullAsync consults this dictionary instead of issuing a per-row
    /// FirstOrDefaultAsync.
    /// </summary>
    private async Task PrewarmExistingEntitiesAsync(
        string entityType,
        List<SyncEntityData> entityList,
        CancellationToken cancellationToken)
    {
        // Reset any prior prewarm so the next batch starts clean.
        _pullExistingBySyncId = null;
        // Both fields are cleared before anything can fail, so an early return or an exception
        // leaves FindExistingForPullAsync on the per-row path instead of a dictionary from an
        // earlier batch of another type.
        _pullExistingEntityType = null;

        // Any failure in metadata lookup or the reflective call is caught below and turns into
        // per-row lookups.
        try
        {
            // The entityType string is a table name (e.g. "Orders"); resolve the CLR type from
            // EF metadata rather than assuming a fixed BaseEntity namespace, so derived entity
            // types are prewarmed and the write path can target them.
            var tableName = GetTableNameFromEntityType(entityType);
            if (tableName == null)
                return;
            var clrType = _context.Model.GetEntityTypes()
                .FirstOrDefault(et => string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
                ?.ClrType;
            // Only ISyncable types can be prewarmed, because PrewarmExistingGenericAsync
            // constrains TEntity to ISyncable; any other type returns here and later lookups use
            // per-row queries.
            if (clrType == null || !typeof(ISyncable).IsAssignableFrom(clrType))
                return;

            // Guid.Empty is left out of the prewarm, and FindExistingForPullAsync also skips the
            // dictionary for Guid.Empty, so such rows always go to the per-row query. Distinct
            // keeps a repeated SyncId from being queried twice.
            var syncIds = entityList
                .Select(e => e.SyncId)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToList();
            if (syncIds.Count == 0)
                return;

            // Reflection-driven since we don't have a static DbSet<T> here; the generic
            // helper queries the SyncIds in chunks of 400.
            _pullExistingBySyncId = await (Task<Dictionary<Guid, ISyncable>>)typeof(SyncService)
                .GetMethod(nameof(PrewarmExistingGenericAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(clrType)
                .Invoke(this, new object[] { syncIds, cancellationToken })!;
            // The type is set only after the dictionary loads, so the fast path is used only for
            // the exact CLR type that was prewarmed.
            _pullExistingEntityType = clrType;
        }
        catch (Exception ex)
        {
            // A failed prewarm costs only speed: the fields stay null and every row is looked up
            // one at a time.
            _logger.LogDebug(ex, "Existence prewarm unavailable for {EntityType}; using per-row lookups", entityType);
            _pullExistingBySyncId = null;
            _pullExistingEntityType = null;
        }
    }

    /// <summary>
    /// Generic helper for PrewarmExistingEntitiesAsync — uses DbContext.Set&lt;TEntity&gt;()
    /// so it works on any TEntity without needing access to a static DbSet.
    /// </summary>
    private async Task<Dictionary<Guid, ISyncable>> PrewarmExistingGenericAsync<TEntity>(
        List<Guid> syncIds,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable
    {
        var dict = new Dictionary<Guid, ISyncable>(syncIds.Count);
        // SyncIds are queried 400 at a time, which keeps each IN list bounded. For example, 1,000
        // ids give three queries of 400, 400 and 200.
        for (int i = 0; i < syncIds.Count; i += 400)
        {
            var slice = syncIds.Skip(i).Take(400).ToList();
            // IgnoreQueryFilters makes soft-deleted rows count as existing, the same as on the
            // slow path, so a deleted row is updated instead of being inserted again.
            var rows = await _context.Set<TEntity>()
                .IgnoreQueryFilters()
                .Where(e => slice.Contains(e.SyncId))
                .ToListAsync(cancellationToken);
            foreach (var row in rows)
                dict[row.SyncId] = row;
        }
        return dict;
    }

    /// <summary>
    /// Single chokepoint for "is there an existing entity with this SyncId, ignoring the
    /// soft-delete query filter?". Consults the per-batch prewarm dictionary when available —
    /// eliminates per-row DB queries on the pull hot path. Falls back to the per-row query
    /// when the prewarm couldn't run or covers a different entity type.
    /// </summary>
    /// <remarks>
    /// <b>Never</b> call <c>_context.Set&lt;X&gt;().FirstOrDefaultAsync</c> directly in a pull
    /// path without ignoring query filters: a soft-deleted row silently fails to match and the
    /// caller's Add-branch tries to insert a duplicate row.
    /// </remarks>
    private async Task<TEntity?> FindExistingForPullAsync<TEntity>(
        DbSet<TEntity> dbSet,
        Guid syncId,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable
    {
        // Fast path: prewarm dictionary covers the current entity type.
        if (syncId != Guid.Empty
            && _pullExistingEntityType == typeof(TEntity)
            && _pullExistingBySyncId != null)
        {
            // A miss in the prewarm dictionary returns null without querying, because the prewarm
            // already loaded every row of this type whose SyncId is in the batch, soft-deleted
            // rows included.
            return _pullExistingBySyncId.TryGetValue(syncId, out var entity) ? (TEntity)entity : null;
        }

        // Slow path: per-row query.
        return await dbSet.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == syncId, cancellationToken);
    }

    /// <summary>
    /// Applies an entity with explicit FK resolution (handles naming mismatches between the sync field and the FK property).
    /// </summary>
    private async Task<bool> ApplyEntityWithFKsAsync<TEntity>(
        SyncEntityData entityData,
        DbSet<TEntity> dbSet,
        (string GuidField, string IntIdField, object DbSet)[] fkMappings,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable, new()
    {
        var existing = await FindExistingForPullAsync(dbSet, entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        var resolvedFKs = await ResolveEntityFKsAsync(data, fkMappings, cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // MapDataToEntity runs before the resolved keys are applied, so the resolved local ids
            // replace whatever it mapped into those properties.
            MapDataToEntity(data, existing);

            var entityType = typeof(TEntity);
            foreach (var (prop, val) in resolvedFKs)
            {
                var pi = entityType.GetProperty(prop);
                // A key whose property is missing or read-only on TEntity is skipped without an
                // error. A null result is still written, so an unresolved sync id clears a
                // nullable key.
                if (pi != null && pi.CanWrite) pi.SetValue(existing, val);
            }
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new TEntity();
            MapDataToEntity(data, entity);

            var entityType = typeof(TEntity);
            foreach (var (prop, val) in resolvedFKs)
            {
                var pi = entityType.GetProperty(prop);
                if (pi != null && pi.CanWrite) pi.SetValue(entity, val);
            }

            // SyncId is set only on new rows; an existing row already matched on it.
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            dbSet.Add(entity);
        }
        return true;
    }

    /// <summary>
    /// Resolves sync-ID FKs for an entity. Uses pre-built cache if available (O(1)),
    /// otherwise falls back to per-entity DB lookups.
    /// </summary>
    private async Task<Dictionary<string, int?>> ResolveEntityFKsAsync(
        Dictionary<string, object> data,
        (string GuidField, string IntIdField, object DbSet)[] fkMappings,
        CancellationToken cancellationToken)
    {
        var resolvedFKs = new Dictionary<string, int?>();
        foreach (var (guidField, intIdField, dbSetObj) in fkMappings)
        {
            var syncId = GetGuidFromData(data, guidField);
            // A field that is absent or does not parse as a Guid adds no entry, so that key is
            // left untouched on the entity, while a parsed id that fails to resolve adds null.
            if (syncId.HasValue)
            {
                // The DbSet is passed as object, so its entity type comes from the single generic
                // argument of its runtime type; IgnoreQueryFilters and ResolveSyncIdToLocalIdAsync
                // are then invoked through reflection for that type.
                var entityType = dbSetObj.GetType().GetGenericArguments()[0];

                // Try cache first
                if (_pullSyncIdCache != null)
                {
                    var tableName = _context.Model.FindEntityType(entityType)?.GetTableName();
                    // The cache is keyed by table name and then by SyncId. Only an int hit is
                    // used; any other cached value falls through to the database query.
                    if (tableName != null && _pullSyncIdCache.TryGetValue(tableName, out var entityCache)
                        && entityCache.TryGetValue(syncId.Value, out var cachedId) && cachedId is int intCachedId)
                    {
                        resolvedFKs[intIdField] = intCachedId;
                        continue;
                    }
                }

                var ignoreFiltersMethod = typeof(EntityFrameworkQueryableExtensions)
                    .GetMethod(nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters))!
                    .MakeGenericMethod(entityType);
                var queryable = ignoreFiltersMethod.Invoke(null, [dbSetObj]);

                var resolveMethod = typeof(SyncService)
                    .GetMethod(nameof(ResolveSyncIdToLocalIdAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(entityType);
                resolvedFKs[intIdField] = await (Task<int?>)resolveMethod.Invoke(this, [syncId, queryable, cancellationToken])!;
            }
        }
        return resolvedFKs;
    }
}
