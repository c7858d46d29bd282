using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Pull side: applying one server row to the local store, and the helpers the Apply methods share
/// (reading sync ids from a row, copying its fields onto an entity, resolving sync ids to local
/// keys) plus the post-pull passes for self-referential and array foreign keys.
/// </summary>
public partial class SyncService
{
    /// <summary>
    /// Applies one server row of the given entity type (camelCase key or table name). Types with
    /// an Apply method of their own use it; any other syncable type of the model is applied by
    /// copying its fields, with its foreign keys as already resolved into the row. Returns true
    /// when a change is tracked (nothing is saved here), false for a stale, rejected or unknown row.
    /// </summary>
    private async Task<bool> ApplySingleEntityAsync(string entityType, SyncEntityData entityData, CancellationToken cancellationToken)
    {
        entityData.Data ??= new Dictionary<string, object>();
        var key = NormalizeEntityTypeName(entityType) ?? entityType;
        switch (key)
        {
            case "aspNetUsers": return await ApplyApplicationUserAsync(entityData, cancellationToken);
            case "syncDeletionLogs": return await ApplySyncDeletionLogAsync(entityData, cancellationToken);
            case "itemCategories": return await ApplyItemCategoryAsync(entityData, cancellationToken);
            case "scheduleGroups": return await ApplyScheduleGroupAsync(entityData, cancellationToken);
            case "customRoles": return await ApplyCustomRoleAsync(entityData, cancellationToken);
            case "presetProperties": return await ApplyPresetPropertyAsync(entityData, cancellationToken);
            case "templateBuilders": return await ApplyTemplateBuilderAsync(entityData, cancellationToken);
            case "locations": return await ApplyLocationAsync(entityData, cancellationToken);
            case "customerAddresses": return await ApplyCustomerAddressAsync(entityData, cancellationToken);
            case "itemTemplates": return await ApplyItemTemplateAsync(entityData, cancellationToken);
            case "transferTemplates": return await ApplyTransferTemplateAsync(entityData, cancellationToken);
            case "taskTemplates": return await ApplyTaskTemplateAsync(entityData, cancellationToken);
            case "templateBuilderProperties": return await ApplyTemplateBuilderPropertyAsync(entityData, cancellationToken);
            case "categoryProperties": return await ApplyCategoryPropertyAsync(entityData, cancellationToken);
            case "estimatePreInspectionTemplateSections": return await ApplyEstimatePreInspectionTemplateSectionAsync(entityData, cancellationToken);
            case "items": return await ApplyItemAsync(entityData, cancellationToken);
            case "templateBuilderPropertyOptions": return await ApplyTemplateBuilderPropertyOptionAsync(entityData, cancellationToken);
            case "itemTemplateProperties": return await ApplyItemTemplatePropertyAsync(entityData, cancellationToken);
            case "itemTemplateBarcodes": return await ApplyItemTemplateBarcodeAsync(entityData, cancellationToken);
            case "bundleTemplateItems": return await ApplyBundleTemplateItemAsync(entityData, cancellationToken);
            case "kitItems": return await ApplyKitItemAsync(entityData, cancellationToken);
            case "transferTemplateWaypoints": return await ApplyTransferTemplateWaypointAsync(entityData, cancellationToken);
            case "taskTemplateItems": return await ApplyTaskTemplateItemAsync(entityData, cancellationToken);
            case "taskTemplateLaborRates": return await ApplyTaskTemplateLaborRateAsync(entityData, cancellationToken);
            case "estimatePreInspectionTemplateItems": return await ApplyEstimatePreInspectionTemplateItemAsync(entityData, cancellationToken);
            case "itemTemplatePriceTiers": return await ApplyItemTemplatePriceTierAsync(entityData, cancellationToken);
            case "priceTierGroupMembers": return await ApplyPriceTierGroupMemberAsync(entityData, cancellationToken);
            case "priceTierGroupCalculations": return await ApplyPriceTierGroupCalculationAsync(entityData, cancellationToken);
            case "itemTemplateModifierGroups": return await ApplyItemTemplateModifierGroupAsync(entityData, cancellationToken);
            case "itemProperties": return await ApplyItemPropertyAsync(entityData, cancellationToken);
            case "itemBarcodes": return await ApplyItemBarcodeAsync(entityData, cancellationToken);
            case "itemChangeLogs": return await ApplyItemChangeLogAsync(entityData, cancellationToken);
            case "itemStockThresholds": return await ApplyItemStockThresholdAsync(entityData, cancellationToken);
            case "itemTemplateSimilarities": return await ApplyItemTemplateSimilarityAsync(entityData, cancellationToken);
            case "itemCategoryAssignments": return await ApplyItemCategoryAssignmentAsync(entityData, cancellationToken);
            case "itemTemplateCategoryAssignments": return await ApplyItemTemplateCategoryAssignmentAsync(entityData, cancellationToken);
            case "bundles": return await ApplyBundleAsync(entityData, cancellationToken);
            case "jobs": return await ApplyJobAsync(entityData, cancellationToken);
            case "salesOrders": return await ApplySalesOrderAsync(entityData, cancellationToken);
            case "purchaseOrders": return await ApplyPurchaseOrderAsync(entityData, cancellationToken);
            case "propertyCalculations": return await ApplyPropertyCalculationAsync(entityData, cancellationToken);
            case "templateBuilderPropertyOptionCategories": return await ApplyTemplateBuilderPropertyOptionCategoryAsync(entityData, cancellationToken);
            case "templateBuilderGlobalCategories": return await ApplyTemplateBuilderGlobalCategoryAsync(entityData, cancellationToken);
            case "notifications": return await ApplyNotificationAsync(entityData, cancellationToken);
            case "stockAlerts": return await ApplyStockAlertAsync(entityData, cancellationToken);
            case "itemTemplateModifierOptions": return await ApplyItemTemplateModifierOptionAsync(entityData, cancellationToken);
            case "locationTransferLogs": return await ApplyLocationTransferLogAsync(entityData, cancellationToken);
            case "invoices": return await ApplyInvoiceAsync(entityData, cancellationToken);
            case "jobItems": return await ApplyJobItemAsync(entityData, cancellationToken);
            case "laborItems": return await ApplyLaborItemAsync(entityData, cancellationToken);
            case "customCharges": return await ApplyCustomChargeAsync(entityData, cancellationToken);
            case "jobUpdates": return await ApplyJobUpdateAsync(entityData, cancellationToken);
            case "jobEstimateOptions": return await ApplyJobEstimateOptionAsync(entityData, cancellationToken);
            case "jobEstimatePreInspections": return await ApplyJobEstimatePreInspectionAsync(entityData, cancellationToken);
            case "salesOrderItems": return await ApplySalesOrderItemAsync(entityData, cancellationToken);
            case "salesOrderSourceLocations": return await ApplySalesOrderSourceLocationAsync(entityData, cancellationToken);
            case "purchaseOrderItems": return await ApplyPurchaseOrderItemAsync(entityData, cancellationToken);
            case "purchaseOrderShipments": return await ApplyPurchaseOrderShipmentAsync(entityData, cancellationToken);
            case "calculationPropertyReferences": return await ApplyCalculationPropertyReferenceAsync(entityData, cancellationToken);
            case "actionHistory": return await ApplyActionHistoryEntryAsync(entityData, cancellationToken);
            case "notificationDismissals": return await ApplyNotificationDismissalAsync(entityData, cancellationToken);
            case "vendorBundleTemplates": return await ApplyVendorBundleTemplateAsync(entityData, cancellationToken);
            case "importJobs": return await ApplyImportJobAsync(entityData, cancellationToken);
            case "locationTransferItems": return await ApplyLocationTransferItemAsync(entityData, cancellationToken);
            case "transferApprovals": return await ApplyTransferApprovalAsync(entityData, cancellationToken);
            case "transferWaypoints": return await ApplyTransferWaypointAsync(entityData, cancellationToken);
            case "invoiceLineItems": return await ApplyInvoiceLineItemAsync(entityData, cancellationToken);
            case "invoiceNotes": return await ApplyInvoiceNoteAsync(entityData, cancellationToken);
            case "invoicePayments": return await ApplyInvoicePaymentAsync(entityData, cancellationToken);
            case "payments": return await ApplyPaymentAsync(entityData, cancellationToken);
            case "salesOrderTransfers": return await ApplySalesOrderTransferAsync(entityData, cancellationToken);
            case "salesOrderShipments": return await ApplySalesOrderShipmentAsync(entityData, cancellationToken);
            case "receivingSessions": return await ApplyReceivingSessionAsync(entityData, cancellationToken);
            case "receivedItems": return await ApplyReceivedItemAsync(entityData, cancellationToken);
            case "jobEstimateOptionMaterials": return await ApplyJobEstimateOptionMaterialAsync(entityData, cancellationToken);
            case "jobEstimateOptionLabors": return await ApplyJobEstimateOptionLaborAsync(entityData, cancellationToken);
            case "jobEstimateOptionCharges": return await ApplyJobEstimateOptionChargeAsync(entityData, cancellationToken);
            case "jobEstimatePreInspectionItems": return await ApplyJobEstimatePreInspectionItemAsync(entityData, cancellationToken);
            case "jobEstimatePreInspectionSnapshots": return await ApplyJobEstimatePreInspectionSnapshotAsync(entityData, cancellationToken);
            case "calculationDependencies": return await ApplyCalculationDependencyAsync(entityData, cancellationToken);
            case "jobItemModifierSelections": return await ApplyJobItemModifierSelectionAsync(entityData, cancellationToken);
        }

        var tableName = GetTableNameFromEntityType(key);
        var clrType = tableName == null ? null : _context.Model.GetEntityTypes()
            .FirstOrDefault(et => !et.IsOwned() && string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
            ?.ClrType;
        if (clrType == null || !typeof(ISyncable).IsAssignableFrom(clrType) || clrType.IsAbstract
            || clrType.GetConstructor(Type.EmptyTypes) == null)
        {
            _logger.LogWarning("No local entity for pulled type {EntityType}; row {SyncId} skipped", entityType, entityData.SyncId);
            return false;
        }

        return await (Task<bool>)typeof(SyncService)
            .GetMethod(nameof(ApplyPlainEntityAsync), BindingFlags.Instance | BindingFlags.NonPublic)!
            .MakeGenericMethod(clrType)
            .Invoke(this, [entityData, cancellationToken])!;
    }

    /// <summary>An entity whose foreign keys need no lookup beyond those already resolved into the row.</summary>
    private Task<bool> ApplyPlainEntityAsync<TEntity>(SyncEntityData entityData, CancellationToken cancellationToken)
        where TEntity : class, ISyncable, new()
        => ApplyEntityWithFKsAsync(entityData, _context.Set<TEntity>(), Array.Empty<(string, string, object)>(), cancellationToken);

    /// <summary>
    /// The sync id under <paramref name="key"/> (camelCase, matched ignoring case), or null when it
    /// is absent, null or not a Guid. Guid.Empty is returned as is.
    /// </summary>
    private static Guid? GetGuidFromData(Dictionary<string, object>? data, string key)
    {
        if (data == null) return null;
        if (!data.TryGetValue(key, out var raw))
        {
            var match = data.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            raw = data[match];
        }
        switch (raw)
        {
            case null: return null;
            case Guid g: return g;
            case JsonElement { ValueKind: JsonValueKind.String } je:
                return Guid.TryParse(je.GetString(), out var fromJson) ? fromJson : null;
            case JsonElement: return null;
            default:
                return Guid.TryParse(raw.ToString(), out var parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// Copies the row's fields onto the entity by property name (ignoring case). Skipped: the sync
    /// bookkeeping (SyncId, SyncVersion, LastSyncedUtc, IsPendingSync, set by the caller), links
    /// and collections, read-only properties, and the local key Id. An Id that is itself synced
    /// (a Guid or string key, as on calculation references) is taken only for a row not yet
    /// tracked. A value that does not convert to the property's type leaves the property as it is.
    /// </summary>
    private void MapDataToEntity<TEntity>(Dictionary<string, object>? data, TEntity entity) where TEntity : class
    {
        if (data == null || data.Count == 0) return;
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in data)
        {
            // The camelCase key wins over another spelling of the same name.
            if (!values.ContainsKey(key) || char.IsLower(key[0])) values[key] = value;
        }

        foreach (var property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanWrite || property.SetMethod?.IsPublic != true || property.GetIndexParameters().Length > 0)
                continue;
            if (IsNavigationProperty(property.PropertyType)) continue;
            if (property.Name is nameof(ISyncable.SyncId) or nameof(ISyncable.SyncVersion)
                or nameof(ISyncable.LastSyncedUtc) or nameof(ISyncable.IsPendingSync))
                continue;
            if (property.Name == "Id"
                && (property.PropertyType == typeof(int) || property.PropertyType == typeof(long)
                    || _context.Entry(entity).State != EntityState.Detached))
                continue;
            if (!values.TryGetValue(property.Name, out var raw)) continue;

            if (TryConvertDataValue(raw, property.PropertyType, out var converted))
            {
                property.SetValue(entity, converted);
            }
            else
            {
                _logger.LogDebug("Pulled value for {Type}.{Property} not applied: cannot convert {Value}",
                    entity.GetType().Name, property.Name, raw);
            }
        }
    }

    /// <summary>
    /// Converts a pulled value (a JsonElement from the wire, or a CLR value written by FK
    /// pre-resolution) to the property type. JSON arrays and objects become their JSON text for a
    /// string property; enums are read from their number or name.
    /// </summary>
    private static bool TryConvertDataValue(object? raw, Type targetType, out object? value)
    {
        value = null;
        var underlying = Nullable.GetUnderlyingType(targetType);
        var acceptsNull = !targetType.IsValueType || underlying != null;
        var type = underlying ?? targetType;

        if (raw is null || raw is JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
            return acceptsNull;

        try
        {
            if (raw is JsonElement je)
            {
                if (type == typeof(string))
                {
                    value = je.ValueKind == JsonValueKind.String ? je.GetString() : je.GetRawText();
                    return true;
                }
                if (type.IsEnum)
                {
                    if (je.ValueKind == JsonValueKind.Number)
                    {
                        value = Enum.ToObject(type, je.GetInt64());
                        return true;
                    }
                    if (je.ValueKind == JsonValueKind.String && Enum.TryParse(type, je.GetString(), true, out var named))
                    {
                        value = named;
                        return true;
                    }
                    return false;
                }
                value = JsonSerializer.Deserialize(je.GetRawText(), type, _jsonOptions);
                return value != null || acceptsNull;
            }

            if (type.IsInstanceOfType(raw))
            {
                value = raw;
                return true;
            }
            if (type.IsEnum)
            {
                value = raw is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(raw, CultureInfo.InvariantCulture));
                return true;
            }
            if (type == typeof(Guid))
            {
                if (!Guid.TryParse(raw.ToString(), out var guid)) return false;
                value = guid;
                return true;
            }
            if (type == typeof(string))
            {
                value = Convert.ToString(raw, CultureInfo.InvariantCulture);
                return true;
            }
            value = Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or OverflowException or ArgumentException or NotSupportedException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// The local integer key of the row with this sync id, or null when the sync id is null or
    /// empty or no such row is stored. The pull's sync-id cache is consulted first.
    /// </summary>
    private async Task<int?> ResolveSyncIdToLocalIdAsync<T>(Guid? syncId, IQueryable<T> query, CancellationToken cancellationToken)
        where T : class, ISyncable
    {
        if (syncId is not { } id || id == Guid.Empty) return null;

        if (_pullSyncIdCache != null
            && _context.Model.FindEntityType(typeof(T))?.GetTableName() is { } tableName
            && _pullSyncIdCache.TryGetValue(tableName, out var cached)
            && cached.TryGetValue(id, out var cachedId) && cachedId is int localId)
        {
            return localId;
        }

        return await query
            .Where(e => e.SyncId == id)
            .Select(e => (int?)EF.Property<int>(e, "Id"))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// The local Id of the user with this sync id, or null when the sync id is null or empty or
    /// no such user is stored.
    /// </summary>
    private async Task<string?> ResolveUserSyncIdToLocalIdAsync(Guid? syncId, CancellationToken cancellationToken)
    {
        if (syncId is not { } id || id == Guid.Empty) return null;

        if (_pullSyncIdCache != null
            && _pullSyncIdCache.TryGetValue("AspNetUsers", out var cached)
            && cached.TryGetValue(id, out var cachedId) && cachedId is string userId)
        {
            return userId;
        }

        return await _context.Users.IgnoreQueryFilters()
            .Where(u => u.SyncId == id)
            .Select(u => u.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// After a type's rows are saved, points each row's parent key at the local row that holds the
    /// parent's sync id, for parents that arrived in the same pull. Rows whose parent is not stored
    /// keep their key. Returns the number of rows changed.
    /// </summary>
    private async Task<int> ResolveSelfReferentialFKsAsync(string tableName, string fkColumn, string syncIdColumn, CancellationToken cancellationToken)
    {
        if (!IsSafeIdentifier(tableName) || !IsSafeIdentifier(fkColumn) || !IsSafeIdentifier(syncIdColumn)) return 0;
        var columns = await GetTableColumnsAsync(tableName, cancellationToken);
        if (!columns.Contains(fkColumn) || !columns.Contains(syncIdColumn)) return 0;

        var parentId = $"(SELECT p.\"Id\" FROM \"{tableName}\" AS p WHERE p.\"SyncId\" = \"{tableName}\".\"{syncIdColumn}\" LIMIT 1)";
        var sql = $"UPDATE \"{tableName}\" SET \"{fkColumn}\" = {parentId} " +
                  $"WHERE \"{syncIdColumn}\" IS NOT NULL AND \"{syncIdColumn}\" != '00000000-0000-0000-0000-000000000000' " +
                  $"AND {parentId} IS NOT NULL AND \"{fkColumn}\" IS DISTINCT FROM {parentId}";
        var changed = await _context.Database.ExecuteSqlRawAsync(sql, cancellationToken);
        if (changed > 0)
            _logger.LogInformation("Resolved {Count} self-referential {Column} link(s) in {Table}", changed, fkColumn, tableName);
        return changed;
    }

    /// <summary>
    /// Rebuilds the local-id array columns (see _pullArrayFkResolutions) of every row of the given
    /// tables that carries member sync ids. Rows with members not stored locally are added to
    /// <paramref name="misses"/>, keyed on the array column, for the pending-FK queue.
    /// </summary>
    private async Task PostPullResolveArrayFKsAsync(IEnumerable<string?> tableNames, List<PendingFkResolution> misses, CancellationToken cancellationToken)
    {
        var tables = new HashSet<string>(tableNames.Where(t => t != null)!, StringComparer.OrdinalIgnoreCase);
        int healed = 0, waiting = 0;

        foreach (var ((entityName, syncIdsColumn), (targetTable, idsColumn, isCommaSeparated)) in _pullArrayFkResolutions)
        {
            if (!tables.Contains(entityName) || !IsSafeIdentifier(entityName) || !IsSafeIdentifier(syncIdsColumn)) continue;
            var columns = await GetTableColumnsAsync(entityName, cancellationToken);
            if (!columns.Contains(syncIdsColumn) || !columns.Contains(idsColumn)) continue;

            var rowSyncIds = new List<string>();
            var conn = _context.Database.GetDbConnection();
            var wasOpen = conn.State == System.Data.ConnectionState.Open;
            if (!wasOpen) await conn.OpenAsync(cancellationToken);
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"SELECT \"SyncId\" FROM \"{entityName}\" WHERE \"SyncId\" IS NOT NULL " +
                                  $"AND \"{syncIdsColumn}\" IS NOT NULL AND \"{syncIdsColumn}\" != '' AND \"{syncIdsColumn}\" != '[]'";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    if (reader.GetValue(0)?.ToString() is { Length: > 0 } rowSyncId) rowSyncIds.Add(rowSyncId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Array FK scan failed for {Table}.{Column}", entityName, syncIdsColumn);
                continue;
            }
            finally
            {
                if (!wasOpen) await conn.CloseAsync();
            }

            foreach (var rowSyncId in rowSyncIds)
            {
                if (await ResolveArrayFkRowAsync(entityName, rowSyncId, syncIdsColumn, idsColumn, targetTable, isCommaSeparated, cancellationToken))
                {
                    healed++;
                    continue;
                }
                waiting++;
                misses.Add(new PendingFkResolution
                {
                    TableName = entityName,
                    RowSyncId = rowSyncId,
                    FkColumn = idsColumn,
                    TargetTable = targetTable,
                    TargetSyncId = string.Empty
                });
            }
        }

        if (healed > 0 || waiting > 0)
            _logger.LogInformation("Post-pull array FK resolution: {Healed} row(s) complete, {Waiting} waiting for members", healed, waiting);
    }

    /// <summary>
    /// Sync ids wanted from the server, per table, while reconciling pending foreign keys.
    /// </summary>
    private sealed class ReconcilePendingFKsResponse
    {
        public Dictionary<string, HashSet<Guid>> wanted { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
