using System.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class SyncService : ISyncService
    {
        /// <summary>
        /// Mark entities as synced using SQL UPDATE by SyncId and SyncVersion - works for ALL entity types.
        /// Entity types are processed one after another on the shared DbContext.
        /// </summary>
        private async Task MarkEntitiesAsSyncedByIdsAsync(
            List<Guid> successfulIds,
            Dictionary<string, List<SyncEntityData>> allEntities,
            CancellationToken cancellationToken)
        {
            // Taken once so every row marked in this call gets the same LastSyncedUtc, whatever
            // its type.
            var syncTime = DateTime.UtcNow;
            // A set gives constant-time lookups for each pushed entity; duplicate ids collapse
            // into one entry.
            var successfulSet = new HashSet<Guid>(successfulIds);

            _logger.LogInformation(
                "MarkEntitiesAsSyncedByIdsAsync: received {SuccessCount} successful IDs, processing {EntityTypeCount} entity types",
                successfulIds.Count, allEntities.Count);

            // A SyncId listed twice within one type's list makes ToDictionary throw, which ends
            // this method before any later type is marked.
            foreach (var (entityType, entityList) in allEntities)
            {
                // Build a dict of SyncId → SyncVersion from the pushed payload.
                // Matching on both ID and version prevents stomping any in-flight
                // offline edit: if the user saved a new version (bumping SyncVersion)
                // while this push was still in flight, the WHERE clause won't match
                // the updated row and the marker stays set so the next push picks
                // it up. Without this guard, those concurrent edits silently lose.
                var matchedIdVersionMap = entityList
                    .Where(e => successfulSet.Contains(e.SyncId))
                    .ToDictionary(e => e.SyncId, e => e.SyncVersion);

                _logger.LogDebug(
                    "Entity type {EntityType}: {TotalCount} entities, {MatchCount} matched successful IDs",
                    entityType, entityList.Count, matchedIdVersionMap.Count);

                // Types with no successful ids issue no UPDATEs at all.
                if (matchedIdVersionMap.Any())
                {
                    await MarkEntityTypeAsSyncedAsync(entityType, matchedIdVersionMap, syncTime, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Update local entities with FK SyncIds that were resolved by the server.
        /// This ensures that when the client pulls changes later, FK fields will be correctly populated.
        /// </summary>
        private async Task UpdateLocalEntitiesWithResolvedFkSyncIdsAsync(
            Dictionary<Guid, Dictionary<string, object>> resolvedFkSyncIds,
            Dictionary<string, List<SyncEntityData>> allEntities,
            CancellationToken cancellationToken)
        {
            _logger.LogInformation("Updating local entities with {Count} resolved FK SyncIds from server", resolvedFkSyncIds.Count);

            // Build a mapping from SyncId to entity type for quick lookup
            var syncIdToEntityType = new Dictionary<Guid, string>();
            foreach (var (entityType, entityList) in allEntities)
            {
                foreach (var entity in entityList)
                {
                    // If the same SyncId appears under two types, the type enumerated last wins.
                    syncIdToEntityType[entity.SyncId] = entityType;
                }
            }

            // Group updates by entity type (table name)
            var updatesByTable = new Dictionary<string, List<(Guid syncId, Dictionary<string, object> fkSyncIds)>>();

            foreach (var (syncId, fkSyncIds) in resolvedFkSyncIds)
            {
                // Ids the server resolved but that were not in this push are skipped, since their
                // table cannot be known.
                if (!syncIdToEntityType.TryGetValue(syncId, out var entityType))
                {
                    _logger.LogWarning("Could not find entity type for SyncId {SyncId}", syncId);
                    continue;
                }

                // Convert entity type to table name (matching MarkEntitiesAsSyncedByIdsAsync logic)
                var tableName = GetTableNameFromEntityType(entityType);
                // Unknown entity types map to null and are skipped, so their FK columns are never
                // filled.
                if (string.IsNullOrEmpty(tableName))
                {
                    _logger.LogWarning("Could not determine table name for entity type {EntityType}", entityType);
                    continue;
                }

                if (!updatesByTable.ContainsKey(tableName))
                {
                    updatesByTable[tableName] = new List<(Guid, Dictionary<string, object>)>();
                }
                updatesByTable[tableName].Add((syncId, fkSyncIds));
            }

            // Execute updates for each table
            foreach (var (tableName, updates) in updatesByTable)
            {
                foreach (var (syncId, fkSyncIds) in updates)
                {
                    // Each row is updated on its own, so one failing row is logged and the rest
                    // still run.
                    try
                    {
                        await UpdateEntityFkSyncIdsAsync(tableName, syncId, fkSyncIds, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error updating FK SyncIds for {Table}/{SyncId}", tableName, syncId);
                    }
                }
            }
        }

        /// <summary>
        /// Update a single entity's FK SyncId columns with resolved values from the server.
        /// Only updates columns that are currently NULL to avoid overwriting client data.
        /// </summary>
        private async Task UpdateEntityFkSyncIdsAsync(
            string tableName,
            Guid syncId,
            Dictionary<string, object> fkSyncIds,
            CancellationToken cancellationToken)
        {
            // With no columns the SET clause would be empty and the UPDATE invalid, so nothing is
            // sent.
            if (fkSyncIds.Count == 0)
            {
                return;
            }

            // Build SET clause - only update columns that are NULL
            var setClauses = new List<string>();
            var parameters = new List<object>();
            var paramIndex = 0;

            foreach (var (fkColumn, fkValue) in fkSyncIds)
            {
                // Shadow property map: column → domain property name. Only AspNetUsers has one
                // today (Permissions entity). Add more tables here as they grow renamed-for-
                // sync columns.
                var propName = tableName == "AspNetUsers" &&
                               Flex.Data.AspNetUsersSyncColumnMap.ColumnToPropertyName.TryGetValue(fkColumn, out var mappedName)
                    ? mappedName
                    : fkColumn;
                // Column names come from the server's keys, so they are quoted rather than trusted
                // as SQL; values go in as parameters.
                var quotedColumn = QuoteIdentifier(propName);
                // COALESCE keeps any value already present and only fills a NULL column. A column
                // holding X stays X, while a NULL one takes the server's value.
                setClauses.Add($"{quotedColumn} = COALESCE({quotedColumn}, @p{paramIndex})");
                // The value's position in the list must equal the number in its @p placeholder.
                parameters.Add(fkValue);
                paramIndex++;
            }

            // Match on id-only: if server already resolved during push, SyncVersion may have changed.
            parameters.Add(syncId.ToString());
            // After the loop paramIndex equals the column count, so the SyncId takes the last
            // slot. Two FK columns give @p0 and @p1 for values and @p2 for the id.
            var sql = $"UPDATE \"{tableName}\" SET {string.Join(", ", setClauses)} WHERE \"SyncId\" = @p{paramIndex}";

            // Zero rows means no local row has this SyncId; that case is not logged.
            var rowsAffected = await _context.Database.ExecuteSqlRawAsync(sql, parameters.ToArray(), cancellationToken);

            if (rowsAffected > 0)
            {
                // The count is the number of columns offered, not the number that changed, because
                // COALESCE may leave some untouched.
                _logger.LogDebug("Updated {Count} FK columns for {Table}/{SyncId}", fkSyncIds.Count, tableName, syncId);
            }
        }

        /// <summary>
        /// Doubling embedded double quotes keeps the whole string a single identifier.
        /// </summary>
        private static string QuoteIdentifier(string identifier) =>
            "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Keys are case-sensitive camelCase. A type missing here is never marked synced, never
        /// gets resolved FKs, and during a pull is not seeded into the SyncId cache.
        /// </summary>
        private static string? GetTableNameFromEntityType(string entityType) => entityType switch
        {
            "items" => "Items",
            "jobs" => "Jobs",
            "invoices" => "Invoices",
            "customers" => "Customers",
            "customerAddresses" => "CustomerAddresses",
            "salesOrders" => "SalesOrders",
            "salesOrderItems" => "SalesOrderItems",
            "salesOrderTransfers" => "SalesOrderTransfers",
            "salesOrderShipments" => "SalesOrderShipments",
            "salesOrderSourceLocations" => "SalesOrderSourceLocations",
            // Bundles
            "bundles" => "Bundles",
            "bundleTemplates" => "BundleTemplates",
            "bundleTemplateItems" => "BundleTemplateItems",
            // Locations
            "locations" => "Locations",
            "locationTypes" => "LocationTypes",
            "locationTransferLogs" => "LocationTransferLogs",
            "locationTransferItems" => "LocationTransferItems",
            // Item Categories
            "itemCategories" => "ItemCategories",
            "itemCategoryAssignments" => "ItemCategoryAssignments",
            "itemTemplateCategoryAssignments" => "ItemTemplateCategoryAssignments",
            // Item Templates
            "itemTemplates" => "ItemTemplates",
            "itemTemplateProperties" => "ItemTemplateProperties",
            "itemTemplatePriceTiers" => "ItemTemplatePriceTiers",
            // Price Tier Management
            "priceTierGroups" => "PriceTierGroups",
            "priceTierGroupMembers" => "PriceTierGroupMembers",
            "priceTierGroupCalculations" => "PriceTierGroupCalculations",
            // Item Template Modifiers
            "itemTemplateModifierGroups" => "ItemTemplateModifierGroups",
            "itemTemplateModifierOptions" => "ItemTemplateModifierOptions",
            "jobItemModifierSelections" => "JobItemModifierSelections",
            // Barcodes and Similarities
            "itemTemplateBarcodes" => "ItemTemplateBarcodes",
            "itemTemplateSimilarities" => "ItemTemplateSimilarities",
            "itemProperties" => "ItemProperties",
            "itemBarcodes" => "ItemBarcodes",
            // Item Thresholds
            "itemStockThresholds" => "ItemStockThresholds",
            "stockAlerts" => "StockAlerts",
            // Payments
            "payments" => "Payments",
            // Purchase Orders
            "purchaseOrders" => "PurchaseOrders",
            "purchaseOrderItems" => "PurchaseOrderItems",
            "purchaseOrderShipments" => "PurchaseOrderShipments",
            // Received Items
            "receivedItems" => "ReceivedItems",
            "receivingSessions" => "ReceivingSessions",
            // Job Estimates
            "jobEstimateOptions" => "JobEstimateOptions",
            "jobEstimateOptionMaterials" => "JobEstimateOptionMaterials",
            "jobEstimateOptionLabors" => "JobEstimateOptionLabors",
            "jobEstimateOptionCharges" => "JobEstimateOptionCharges",
            // Pre-Inspection
            "jobEstimatePreInspections" => "JobEstimatePreInspections",
            "jobEstimatePreInspectionItems" => "JobEstimatePreInspectionItems",
            // Job Items
            "jobItems" => "JobItems",
            "jobUpdates" => "JobUpdates",
            "salesOrderUpdates" => "SalesOrderUpdates",
            // Job Tracking
            "jobStatusDefinitions" => "JobStatusDefinitions",
            "jobProgressTags" => "JobProgressTags",
            "scheduleGroups" => "ScheduleGroups",
            "scheduleGroupMembers" => "ScheduleGroupMembers",
            "jobAssignments" => "JobAssignments",
            // Leads and Tags
            "leadSources" => "LeadSources",
            "tags" => "Tags",
            "customerTags" => "CustomerTags",
            "jobTags" => "JobTags",
            "reminderTasks" => "ReminderTasks",
            // Admin & Organization
            "organizationModules" => "OrganizationModules",
            "outboundTextMessages" => "OutboundTextMessages",
            "leads" => "Leads",
            "leadMessages" => "LeadMessages",
            "apiKeys" => "ApiKeys",
            "webhookSubscriptions" => "WebhookSubscriptions",
            "taskTemplates" => "TaskTemplates",
            "taskTemplateItems" => "TaskTemplateItems",
            "taskTemplateLaborRates" => "TaskTemplateLaborRates",
            "notifications" => "Notifications",
            "notificationDismissals" => "NotificationDismissals",
            // Invoices
            "invoiceLineItems" => "InvoiceLineItems",
            "invoicePayments" => "InvoicePayments",
            "invoiceNotes" => "InvoiceNotes",
            // Dynamic Template Builder
            "categoryProperties" => "CategoryProperties",
            "propertyCalculations" => "PropertyCalculations",
            "calculationPropertyReferences" => "CalculationPropertyReferences",
            "calculationDependencies" => "CalculationDependencies",
            // Location Transfers
            "transferApprovals" => "TransferApprovals",
            "transferWaypoints" => "TransferWaypoints",
            "transferTemplates" => "TransferTemplates",
            "transferTemplateWaypoints" => "TransferTemplateWaypoints",
            "actionHistory" => "ActionHistory",
            // Kits
            "kits" => "Kits",
            "kitItems" => "KitItems",
            // Labor System
            "laborRates" => "LaborRates",
            "laborItems" => "LaborItems",
            // Custom Charges
            "customCharges" => "CustomCharges",
            // Vendors
            "vendors" => "Vendors",
            // Import System
            "importJobs" => "ImportJobs",
            "importTemplates" => "ImportTemplates",
            // Permissions
            "customRoles" => "CustomRoles",
            // Organizations
            "organizations" => "Organizations",
            "organizationSettings" => "OrganizationSettings",
            "organizationJobTypes" => "OrganizationJobTypes",
            "globalVariables" => "GlobalVariables",
            "headerSynonyms" => "HeaderSynonyms",
            // Preset Properties
            "presetProperties" => "PresetProperties",
            // Reference Tables
            "referenceTables" => "ReferenceTables",
            // Template Builders
            "templateBuilders" => "TemplateBuilders",
            "templateBuilderProperties" => "TemplateBuilderProperties",
            "templateBuilderPropertyOptions" => "TemplateBuilderPropertyOptions",
            "templateBuilderPropertyOptionCategories" => "TemplateBuilderPropertyOptionCategories",
            "templateBuilderGlobalCategories" => "TemplateBuilderGlobalCategories",
            // Estimate Pre-Inspection
            "estimatePreInspectionTemplates" => "EstimatePreInspectionTemplates",
            "estimatePreInspectionTemplateSections" => "EstimatePreInspectionTemplateSections",
            "estimatePreInspectionTemplateItems" => "EstimatePreInspectionTemplateItems",
            // Item Change History
            "itemChangeLogs" => "ItemChangeLogs",
            // Sync Deletions
            "syncDeletionLogs" => "SyncDeletionLogs",

            _ => null // Unknown entity type
        };

        private async Task MarkEntityTypeAsSyncedAsync(
            string entityType,
            Dictionary<Guid, int> syncIdVersions,
            DateTime syncTime,
            CancellationToken cancellationToken)
        {
            // Get table name for this entity type
            var tableName = GetTableNameFromEntityType(entityType);
            // Rows of an unknown type are left pending and will be pushed again.
            if (tableName == null)
            {
                _logger.LogWarning("Unknown entity type in MarkEntityTypeAsSyncedAsync: {EntityType}", entityType);
                return;
            }

            // Use SQL UPDATE with parameterized query for safety
            // UPDATE "{Table}" SET IsPendingSync=0, LastSyncedUtc=@syncTime WHERE SyncId=@id AND SyncVersion=@version
            //
            // The version predicate prevents this UPDATE from stomping a concurrent
            // offline edit: if the user saved again while the push was in flight,
            // their new row has a higher SyncVersion, won't match this clause, and
            // stays pending for the next push. Otherwise we'd silently lose that
            // edit on every push that raced with it.

            int totalRowsAffected = 0;
            // One UPDATE per entity, because each row has its own expected SyncVersion.
            foreach (var (syncId, syncVersion) in syncIdVersions)
            {
                var sql = $@"UPDATE ""{tableName}""
                             SET ""IsPendingSync"" = FALSE, ""LastSyncedUtc"" = {{0}}
                             WHERE ""SyncId"" = {{1}} AND ""SyncVersion"" = {{2}}";
                // The values are bound as parameters of the database's own types.
                var rowsAffected = await _context.Database.ExecuteSqlRawAsync(
                    sql, new object[] { syncTime, syncId, syncVersion }, cancellationToken);
                totalRowsAffected += rowsAffected;
            }

            // Log the difference so we can see when the guard actually did something.
            // Only logged when some rows were left pending.
            var skipped = syncIdVersions.Count - totalRowsAffected;
            // Skipped counts every pushed row that did not match, which also includes rows no
            // longer present locally. For example, 10 pushed and 7 updated logs 3.
            if (skipped > 0)
            {
                _logger.LogInformation(
                    "MarkEntityTypeAsSyncedAsync: {EntityType} - {Total} entities pushed, " +
                    "{Updated} marked synced ({Skipped} had version changes during push)",
                    entityType, syncIdVersions.Count, totalRowsAffected, skipped);
            }
        }

        /// <summary>
        /// Apply a batch of pulled entities to the local database, one entity type at a time.
        /// If the batch save for a type fails, its entities are retried one by one; entities that
        /// still fail go to the deferred sink when one is given, otherwise they count as conflicts.
        /// </summary>
        internal async Task<(int Applied, int Conflicts)> ApplyPulledEntitiesAsync(
            Dictionary<string, List<SyncEntityData>> entities,
            int localOrgId,
            CancellationToken cancellationToken,
            List<(string EntityType, SyncEntityData Entity)>? deferredSink = null)
        {
            // An empty pull returns before touching the webhook queue, the sync flag or the
            // connection.
            if (entities == null || !entities.Any())
            {
                return (0, 0);
            }

            int applied = 0;
            int conflicts = 0;
            // Cleared so the flush at the end sends only events recorded by this pull.
            _pendingWebhookEmits.Clear();
            // The finally block below resets this flag.
            _context.SuppressSyncFieldUpdates = true;

            // Table-name keys match regardless of case.
            var syncIdCache = new Dictionary<string, Dictionary<Guid, object>>(StringComparer.OrdinalIgnoreCase);
            _pullSyncIdCache = syncIdCache;
            var fkMisses = new List<PendingFkResolution>();

            // Users and organizations are seeded before any type is applied.
            await SeedSyncIdCacheAsync(syncIdCache, "AspNetUsers", true, cancellationToken);
            await SeedSyncIdCacheAsync(syncIdCache, "Organizations", false, cancellationToken);

            var conn = _context.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync(cancellationToken);
            }

            try
            {
                // Pulled rows may reference parents that arrive later in the batch. PostgreSQL has no
                // per-connection switch for this, so there such a row fails its batch and is retried
                // alone or deferred (below).
                if (_context.Database.IsSqlite())
                using (var pragmaCmd = conn.CreateCommand())
                {
                    // This setting has no effect if issued inside an open transaction, so it must
                    // run before any save.
                    pragmaCmd.CommandText = "PRAGMA foreign_keys = OFF";
                    await pragmaCmd.ExecuteNonQueryAsync(cancellationToken);
                }

                foreach (var (entityType, entityList) in entities)
                {
                    var tableName = GetTableNameFromEntityType(entityType);

                    foreach (var (targetTable, referencedSyncIds) in CollectReferencedSyncIdsByTarget(entityList, tableName))
                    {
                        // Seeding the targets this type references lets FK pre-resolution find
                        // them in the cache instead of querying per row.
                        await SeedSyncIdCacheForReferencesAsync(syncIdCache, targetTable, referencedSyncIds, targetTable == "AspNetUsers", cancellationToken);
                    }

                    await PrewarmExistingEntitiesAsync(entityType, entityList, cancellationToken);

                    var appliedFirstPass = new HashSet<SyncEntityData>(ReferenceEqualityComparer.Instance);
                    var failedFirstPass = new HashSet<SyncEntityData>(ReferenceEqualityComparer.Instance);
                    foreach (var entityData in entityList)
                    {
                        try
                        {
                            // A row without Data is still applied, only without FK pre-resolution.
                            if (entityData.Data != null)
                            {
                                PreResolveForeignKeysInData(entityData.Data, tableName, entityData.SyncId, syncIdCache, localOrgId, fkMisses);
                            }

                            // Applied is counted before the save. A later per-entity failure in
                            // the retry path undoes it.
                            if (await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                            {
                                applied++;
                                appliedFirstPass.Add(entityData);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to apply {EntityType} {SyncId}", entityType, entityData.SyncId);
                            // A row that fails to apply is counted as a conflict, and the rest of
                            // the type goes on.
                            conflicts++;
                            failedFirstPass.Add(entityData);
                        }
                    }

                    try
                    {
                        // One save per entity type keeps the common case to a single batch.
                        await _context.SaveChangesAsync(cancellationToken);
                        if (tableName != null)
                        {
                            // After a save, this type's SyncIds are added to the cache so later
                            // types referencing them resolve.
                            await SeedSyncIdCacheForReferencesAsync(syncIdCache, tableName, entityList.Select(e => e.SyncId), tableName == "AspNetUsers", cancellationToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Batch save failed for {EntityType} during pull; retrying individually to avoid dropping the whole batch", entityType);

                        // Pending inserts and updates are detached so the failed batch is not
                        // re-sent by each retry's SaveChanges.
                        foreach (var entry in _context.ChangeTracker.Entries()
                                     .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
                                     .ToList())
                        {
                            entry.State = EntityState.Detached;
                        }

                        // Drops the lookup filled by PrewarmExistingEntitiesAsync, since entities
                        // in it may have just been detached.
                        _pullExistingBySyncId = null;
                        _pullExistingEntityType = null;

                        foreach (var entityData in entityList)
                        {
                            try
                            {
                                if (entityData.Data != null)
                                {
                                    PreResolveForeignKeysInData(entityData.Data, tableName, entityData.SyncId, syncIdCache, localOrgId, fkMisses);
                                }

                                if (await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                                {
                                    // Saving per entity isolates a bad row so it fails alone.
                                    await _context.SaveChangesAsync(cancellationToken);
                                }
                            }
                            catch (Exception retryEx)
                            {
                                // The failed entity's changes are detached so the next retry's
                                // save does not carry them.
                                foreach (var entry in _context.ChangeTracker.Entries()
                                             .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
                                             .ToList())
                                {
                                    entry.State = EntityState.Detached;
                                }

                                // Retry successes are not counted again. Only a failure of a row
                                // counted in the first pass adjusts applied.
                                if (appliedFirstPass.Contains(entityData))
                                    applied--;
                                if (deferredSink != null)
                                {
                                    // A deferred entity is neither a conflict nor applied. The
                                    // caller owns what happens to it next.
                                    deferredSink.Add((entityType, entityData));
                                    continue;
                                }

                                if (!failedFirstPass.Contains(entityData))
                                    conflicts++;
                                _logger.LogWarning(retryEx, "Dropped one {EntityType} entity during pull (no deferred sink): {Message}",
                                    entityType, retryEx.GetBaseException().Message);
                            }
                        }

                        if (tableName != null)
                        {
                            await SeedSyncIdCacheForReferencesAsync(syncIdCache, tableName, entityList.Select(e => e.SyncId), tableName == "AspNetUsers", cancellationToken);
                        }
                    }

                    // Self-referential FKs are resolved after the type is saved, because a row may
                    // point to another row of the same pull.
                    if (_selfReferentialPullTypes.TryGetValue(entityType, out var selfRef))
                    {
                        try
                        {
                            await ResolveSelfReferentialFKsAsync(selfRef.TableName, selfRef.FkCol, selfRef.SyncFkCol, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged and the pull continues with the next type.
                            _logger.LogWarning(ex, "Failed to resolve self-referential FKs for {EntityType}", entityType);
                        }
                    }
                }

                // Post-pull resolution runs only when rows were applied or FK lookups missed.
                if (applied > 0 || fkMisses.Count > 0)
                {
                    if (applied > 0)
                    {
                        var pulledTables = entities.Keys
                            .Select(k => GetTableNameFromEntityType(k))
                            .Where(t => t != null)
                            .ToHashSet();
                        await PostPullResolveArrayFKsAsync(pulledTables, fkMisses, cancellationToken);
                    }

                    await DrainPendingFkResolutionsAsync(fkMisses, false, cancellationToken);
                }
            }
            finally
            {
                // Per-pull state is reset even when the pull throws, so later work on the shared
                // context is not affected by it.
                _context.SuppressSyncFieldUpdates = false;
                _pullSyncIdCache = null;
                _pullExistingBySyncId = null;
                _pullExistingEntityType = null;
                // Clearing the tracker stops pulled entities from leaking into later saves.
                _context.ChangeTracker.Clear();

                if (_context.Database.IsSqlite())
                using (var pragmaCmd = conn.CreateCommand())
                {
                    // Re-enables FK enforcement before the connection is closed.
                    pragmaCmd.CommandText = "PRAGMA foreign_keys = ON";
                    await pragmaCmd.ExecuteNonQueryAsync(CancellationToken.None);
                }

                await conn.CloseAsync();
            }

            // Webhooks go out only after the pull finished without throwing and FK enforcement is
            // back on.
            await FlushPendingWebhookEmitsAsync(cancellationToken);
            return (applied, conflicts);
        }

        private void RecordWebhookEmit(int orgId, string eventType, Func<object> payloadFactory)
        {
            // Events with no emitter or a non-positive orgId are dropped, not queued.
            if (_webhookEmitter == null || orgId <= 0)
            {
                return;
            }

            // The payload factory runs at flush time, so the payload reflects the state after all
            // saves and FK resolution.
            _pendingWebhookEmits.Add((orgId, eventType, payloadFactory));
        }

        internal async Task FlushPendingWebhookEmitsAsync(CancellationToken cancellationToken)
        {
            if (_webhookEmitter == null || _pendingWebhookEmits.Count == 0)
            {
                // Clearing here keeps the queue from growing when no emitter is set.
                _pendingWebhookEmits.Clear();
                return;
            }

            // A snapshot is taken and the queue cleared first, so events recorded during emission
            // do not change the list being iterated and a failed flush does not resend them.
            var toEmit = _pendingWebhookEmits.ToList();
            _pendingWebhookEmits.Clear();

            foreach (var (orgId, eventType, payloadFactory) in toEmit)
            {
                // Cancellation propagates. Any other failure is logged, and the remaining events
                // are still sent.
                try
                {
                    var payload = payloadFactory();
                    // A null payload is skipped silently.
                    if (payload != null)
                    {
                        await _webhookEmitter.EmitAsync(orgId, eventType, payload, cancellationToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Failed to emit sync-applied webhook {EventType}", eventType);
                }
            }
        }
    }
}
