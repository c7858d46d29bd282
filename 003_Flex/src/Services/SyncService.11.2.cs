using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Flex.Services.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Handles client-server synchronization for hybrid (online/offline) clients.
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Camel-case names are written, and reading ignores case so both camel and Pascal input bind.
    /// Null values are left out on write, and cycles are dropped instead of throwing. Nesting
    /// deeper than 32 levels fails.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        MaxDepth = 32,
    };

    /// <summary>
    /// Applies a single entity with FK resolution.
    /// </summary>
    private async Task<bool> ApplyEntityWithFKsAsync<TEntity>(
        SyncEntityData entityData,
        DbSet<TEntity> dbSet,
        (string dtoProperty, string modelProperty, object entityType)[] fkMappings,
        (string dtoProperty, string modelProperty)[] userFkMappings,
        CancellationToken cancellationToken) where TEntity : class, ISyncable, new()
    {
        var existing = await FindExistingForPullAsync(dbSet, entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve FK guids → local ints
        var resolvedFKs = await ResolveEntityFKsAsync(data, fkMappings, cancellationToken);

        // Resolve user FK guids → local string IDs
        var resolvedUserFKs = new Dictionary<string, string?>();
        // A user key is written only when its GUID is present in the data. When the GUID is
        // absent, the existing value on the row is kept rather than cleared.
        foreach (var (dtoProperty, modelProperty) in userFkMappings)
        {
            var guid = GetGuidFromData(data, dtoProperty);
            if (guid.HasValue)
            {
                resolvedUserFKs[modelProperty] = await ResolveUserSyncIdToLocalIdAsync(guid, cancellationToken);
            }
        }

        if (existing != null)
        {
            // A stale incoming version leaves the local row untouched and returns false. The
            // foreign keys above were already resolved, but none of them is applied.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // Plain fields are copied first and the resolved foreign keys after them, so the local
            // ids win over any sync-id-derived values copied from the data.
            MapDataToEntity(data, existing);

            // Apply resolved FKs (using reflection to set by property name)
            var entityType = typeof(TEntity);
            // Properties are looked up by name, and a mapping whose name is missing or read-only
            // on TEntity is skipped without error. A misspelled model property therefore just
            // leaves that key unset.
            foreach (var (propName, id) in resolvedFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(existing, id);
                }
            }

            foreach (var (propName, id) in resolvedUserFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(existing, id);
                }
            }

            // The sync bookkeeping is written last so that the row is marked as in step with this
            // version and not as a pending local change.
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new TEntity();
            MapDataToEntity(data, entity);

            // Apply resolved FKs
            var entityType = typeof(TEntity);
            foreach (var (propName, id) in resolvedFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(entity, id);
                }
            }

            foreach (var (propName, id) in resolvedUserFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(entity, id);
                }
            }

            // The new row takes its sync id from the envelope and not from the data, so the same
            // record always maps to the same local row on later pulls.
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            // The row is only added to the context; it is saved later by the caller.
            dbSet.Add(entity);
        }

        return true;
    }

    /// <summary>
    /// Applies a delete of a row in a junction table (transient child not derived from ISyncable).
    /// The SyncDeletionLog entry is recorded as well, with the junction table as its TableName.
    /// </summary>
    private async Task<bool> ApplySyncDeletionLogAsync(SyncEntityData entityData, CancellationToken cancellationToken)
    {
        var data = entityData.Data;
        var tableName = data.TryGetValue("tableName", out var tnVal) ? tnVal?.ToString() : null;
        var deletedSyncIdStr = data.TryGetValue("deletedEntitySyncId", out var idVal) ? idVal?.ToString() : null;

        // Entries with no table name, no deleted id, or an id that is not a GUID are logged and
        // skipped with false; nothing is written for them.
        if (string.IsNullOrEmpty(tableName)
            || string.IsNullOrEmpty(deletedSyncIdStr)
            || !Guid.TryParse(deletedSyncIdStr, out var deletedEntitySyncId))
        {
            _logger.LogWarning("SyncDeletionLog entry missing required fields: TableName={Table}, SyncId={SyncId}",
                tableName, deletedSyncIdStr);
            return false;
        }

        // This check must stay before the raw DELETE below, since the table name from the incoming
        // data becomes part of the SQL text. Matching is case-insensitive, so "invoices" passes as
        // well as "Invoices".
        if (!AllowedDeletionTargetTables.Contains(tableName))
        {
            _logger.LogWarning("SyncDeletionLog rejected: '{Table}' is not an allowed junction table", tableName);
            return false;
        }

        // Idempotency on the log entry itself: only record it if no row with this SyncId exists yet.
        var existingLog = await _context.SyncDeletionLogs
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);
        // A tombstone that was already applied is not added again, but the DELETE below still
        // runs; repeating it removes nothing.
        if (existingLog == null)
        {
            var tombstone = new SyncDeletionLog
            {
                TableName = tableName,
                DeletedEntitySyncId = deletedEntitySyncId,
                DeletedAt = data.TryGetValue("deletedAt", out var da) && da != null
                    ? DateTime.Parse(da.ToString()!)
                    : DateTime.UtcNow,
                SyncId = entityData.SyncId,
                SyncVersion = entityData.SyncVersion,
                LastSyncedUtc = DateTime.UtcNow,
                IsPendingSync = false,
            };
            _context.SyncDeletionLogs.Add(tombstone);
        }

        // Apply the junction DELETE. Idempotent if the row is already gone.
        _context.SuppressDeletionLogging = true;
        try
        {
            // The table name is spliced into the SQL text because identifiers cannot be
            // parameters; only names that passed the allowlist check above reach here, and the
            // double quotes keep mixed-case names intact. The sync id itself goes in as a
            // parameter.
            var sql = $"DELETE FROM \"{tableName}\" WHERE \"SyncId\" = @p0";
            var rows = await _context.Database.ExecuteSqlRawAsync(sql,
                new object[] { new SqliteParameter("@p0", deletedEntitySyncId.ToString()) },
                cancellationToken);
            // Zero rows affected is not a failure: the row may already be gone or may never have
            // reached this client, and the method still returns true.
            if (rows > 0)
            {
                _logger.LogInformation(
                    "SyncDeletionLog: deleted {Table} row with SyncId {SyncId}",
                    tableName, deletedEntitySyncId);
            }
        }
        finally
        {
            _context.SuppressDeletionLogging = false;
        }

        return true;
    }

    /// <summary>
    /// Gets the most recent sync time across customers and jobs.
    /// Returns null if no entities have ever been synced.
    /// </summary>
    private async Task<DateTime?> GetLastSyncTimeAsync(CancellationToken cancellationToken)
    {
        var times = new List<DateTime?>();
        // The cast to a nullable type lets MaxAsync return null on an empty set instead of
        // throwing.
        times.Add(await _context.Customers.Where(c => c.LastSyncedUtc != null).MaxAsync(c => (DateTime?)c.LastSyncedUtc, cancellationToken));
        times.Add(await _context.Jobs.Where(j => j.LastSyncedUtc != null).MaxAsync(j => (DateTime?)j.LastSyncedUtc, cancellationToken));
        // If neither table has a synced row, both maxima are null and the result is null.
        // Otherwise the later of the two is returned.
        return times.Where(t => t.HasValue).Max();
    }

    /// <summary>
    /// Returns all syncable entity type names (for full reset).
    /// </summary>
    private List<string> GetAllEntityTypeNames() => AllEntityTypeNames.ToList();

    // Self-referential entities that can't have all FKs resolved in first pass
    private static readonly Type[] _selfReferentialEntities = new[]
    {
        typeof(ItemCategory),
        typeof(ScheduleGroup),
        typeof(Location),
        typeof(Item),
        typeof(BundleTemplateItem),
        typeof(KitItem)
    };

    // Application version for compatibility checking
    private static readonly string _appVersion = GetAppVersion();

    /// <summary>
    /// There is one semaphore per organisation, shared by all service instances through the static
    /// field; entries are not removed here.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _orgSyncLocks = new();

    // Per-org count of in-flight sync sessions.
    private static readonly ConcurrentDictionary<int, int> _activeSyncSessions = new();

    /// <summary>
    /// Per-org sync progress counters.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SyncProgress> _syncProgress = new();

    /// <summary>
    /// The progress fields are plain settable properties with no locking of their own, so writers
    /// and readers must agree on how they share an instance.
    /// </summary>
    public sealed class SyncProgress
    {
        public string Phase { get; set; } = "";
        public int Batch { get; set; }
        public int EntitiesApplied { get; set; }
        public DateTime StartedUtc { get; set; }
    }

    /// <summary>
    /// Result returned when acquiring an org lock. Dispose to release the lock.
    /// </summary>
    private sealed class OrgLockHandle : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public OrgLockHandle(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            // Exchange clears the field atomically, so a second Dispose finds null and does not
            // release the semaphore twice.
            var sem = Interlocked.Exchange(ref _semaphore, null);
            sem?.Release();
        }
    }

    /// <summary>
    /// Tracks remaining batch capacity across a push.
    /// </summary>
    private class BatchTracker
    {
        /// <summary>
        /// This value is shared across one push and counts down as batches use capacity.
        /// </summary>
        public int RemainingCapacity { get; set; }
    }

    /// <summary>
    /// Every entity type name recognized by the sync protocol.
    /// </summary>
    public static readonly IReadOnlyList<string> AllEntityTypeNames = new List<string>
    {
        "aspNetUsers", "locationTypes", "itemCategories", "customers", "vendors",
        "laborRates", "customRoles", "organizationSettings", "organizationJobTypes", "globalVariables",
        "jobStatusDefinitions", "headerSynonyms", "presetProperties", "referenceTables", "templateBuilders",
        "estimatePreInspectionTemplates", "priceTierGroups", "organizationModules", "scheduleGroups", "locations",
        "customerAddresses", "itemTemplates", "bundleTemplates", "kits", "transferTemplates",
        "taskTemplates", "importTemplates",
        "templateBuilderProperties", "categoryProperties", "estimatePreInspectionTemplateSections", "scheduleGroupMembers", "items",
        "templateBuilderPropertyOptions",
        "itemTemplateProperties", "itemTemplateBarcodes", "bundleTemplateItems", "kitItems", "transferTemplateWaypoints",
        "taskTemplateItems", "taskTemplateLaborRates", "estimatePreInspectionTemplateItems", "itemTemplatePriceTiers", "priceTierGroupMembers",
        "priceTierGroupCalculations", "itemTemplateModifierGroups",
        "itemProperties", "itemBarcodes", "itemChangeLogs", "itemStockThresholds", "itemTemplateSimilarities",
        "itemCategoryAssignments", "itemTemplateCategoryAssignments",
        "bundles", "jobs", "salesOrders", "purchaseOrders", "propertyCalculations",
        "templateBuilderPropertyOptionCategories", "templateBuilderGlobalCategories",
        "notifications", "stockAlerts",
        "itemTemplateModifierOptions", "jobAssignments", "locationTransferLogs", "invoices",
        "jobItems", "laborItems", "customCharges", "jobUpdates", "outboundTextMessages",
        "salesOrderUpdates", "jobEstimateOptions", "jobEstimatePreInspections",
        "salesOrderItems", "salesOrderSourceLocations", "purchaseOrderItems", "purchaseOrderShipments",
        "calculationPropertyReferences", "actionHistory",
        "notificationDismissals", "vendorBundleTemplates", "importJobs",
        "locationTransferItems", "transferApprovals", "transferWaypoints", "invoiceLineItems",
        "invoiceNotes", "invoicePayments",
        "payments", "salesOrderTransfers", "salesOrderShipments", "receivingSessions",
        "jobEstimateOptionMaterials", "jobEstimateOptionLabors", "jobEstimateOptionCharges",
        "jobEstimatePreInspectionItems", "jobEstimatePreInspectionSnapshots",
        "calculationDependencies",
        "jobItemModifierSelections", "receivedItems",
        // Synced deletion tombstones for junction tables.
        "syncDeletionLogs"
    };

    /// <summary>
    /// Builds a SyncConflict record from a push conflict with the given description.
    /// </summary>
    internal static SyncConflict CreateSyncConflict(SyncPushConflict c, string description)
    {
        return new SyncConflict
        {
            EntityType = c.EntityType, SyncId = c.SyncId,
            LocalVersion = c.LocalVersion, RemoteVersion = c.ServerVersion,
            Description = description
        };
    }

    /// <summary>
    /// Self-referential entity types on pull: wire type name → (parent sync-id property,
    /// parent FK property, target table). The parent may not exist yet when the entity is first
    /// applied, so parent FKs are resolved in a second pass.
    /// </summary>
    private static readonly Dictionary<string, (string SyncIdProp, string FkIntProp, string SyncIdsKey)> _selfReferentialPullTypes = new()
    {
        ["itemCategories"] = ("ParentCategorySyncId",  "ParentCategoryId",    "ItemCategories"),
        ["scheduleGroups"] = ("ParentGroupSyncId",     "ParentGroupId",       "ScheduleGroups"),
        ["itemTemplates"]  = ("ParentTemplateSyncId",  "ParentTemplateId",    "ItemTemplates"),
        ["locations"]      = ("ParentLocationSyncId",  "ParentLocationId",    "Locations"),
        ["items"]                = ("ParentItemSyncId",        "ParentItemId",         "Items"),
        ["bundleTemplateItems"]  = ("ParentTemplateItemSyncId","ParentTemplateItemId", "BundleTemplateItems"),
        ["kitItems"]             = ("ParentKitItemSyncId",     "ParentKitItemId",      "KitItems"),
        // Payments & Invoices reference rows of their own type (RefundedPayment / ConsolidatedIntoInvoice).
        ["payments"]  = ("RefundedPaymentSyncId",        "RefundedPaymentId",        "Payments"),
        ["invoices"]  = ("ConsolidatedIntoInvoiceSyncId","ConsolidatedIntoInvoiceId", "Invoices"),
    };

    /// <summary>
    /// Sync-id property name → target table, used to resolve FKs on pull. The property name
    /// alone does not always tell which table it points at; this map is the source for that.
    /// </summary>
    private static readonly Dictionary<string, string> _pullSyncIdToTargetTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OrganizationSyncId"] = "Organizations",
        ["LocationTypeSyncId"] = "LocationTypes",
        ["ParentLocationSyncId"] = "Locations",
        ["LocationSyncId"] = "Locations",
        ["SourceLocationSyncId"] = "Locations",
        ["DestinationLocationSyncId"] = "Locations",
        ["ReceivingLocationSyncId"] = "Locations",
        ["JobSiteLocationSyncId"] = "Locations",
        ["OldLocationSyncId"] = "Locations",
        ["NewLocationSyncId"] = "Locations",
        ["TransportVehicleSyncId"] = "Locations",
        ["CustomerSyncId"] = "Customers",
        ["CustomerAddressSyncId"] = "CustomerAddresses",
        ["DeliveryAddressSyncId"] = "CustomerAddresses",
        ["VendorSyncId"] = "Vendors",
        ["CategorySyncId"] = "ItemCategories",
        ["ParentCategorySyncId"] = "ItemCategories",
        ["DefaultCategorySyncId"] = "ItemCategories",
        ["ItemSyncId"] = "Items",
        ["ParentItemSyncId"] = "Items",
        ["ActualItemSyncId"] = "Items",
        ["DependentItemSyncId"] = "Items",
        ["ReferencedItemSyncId"] = "Items",
        ["OldParentSyncId"] = "Items",
        ["NewParentSyncId"] = "Items",
        // *TemplateSyncId (no Item prefix) is the ItemTemplate FK; *ItemTemplateSyncId is the explicit form.
        ["TemplateSyncId"] = "ItemTemplates",
        ["ItemTemplateSyncId"] = "ItemTemplates",
        ["SimilarItemTemplateSyncId"] = "ItemTemplates",
        ["ParentTemplateSyncId"] = "ItemTemplates",
        ["PriceTierGroupSyncId"] = "PriceTierGroups",
        ["ModifierGroupSyncId"] = "ItemTemplateModifierGroups",
        ["ModifierOptionSyncId"] = "ItemTemplateModifierOptions",
        ["JobItemSyncId"] = "JobItems",
        // Template-builder references.
        ["TemplateBuilderSyncId"] = "TemplateBuilders",
        ["TemplateBuilderPropertySyncId"] = "TemplateBuilderProperties",
        ["TemplateBuilderPropertyOptionSyncId"] = "TemplateBuilderPropertyOptions",
        ["JobSyncId"] = "Jobs",
        ["JobStatusDefinitionSyncId"] = "JobStatusDefinitions",
        ["ScheduleGroupSyncId"] = "ScheduleGroups",
        ["ParentGroupSyncId"] = "ScheduleGroups",
        ["SelectedOptionSyncId"] = "JobEstimateOptions",
        ["EstimateOptionSyncId"] = "JobEstimateOptions",
        ["JobInspectionSyncId"] = "JobEstimatePreInspections",
        ["TemplateSectionSyncId"] = "EstimatePreInspectionTemplateSections",
        ["TemplateItemSyncId"] = "EstimatePreInspectionTemplateItems",
        ["SectionSyncId"] = "EstimatePreInspectionTemplateSections",
        ["EstimatePreInspectionTemplateSyncId"] = "EstimatePreInspectionTemplates",
        ["InvoiceSyncId"] = "Invoices",
        ["ConsolidatedIntoInvoiceSyncId"] = "Invoices",
        ["SalesOrderSyncId"] = "SalesOrders",
        ["SalesOrderItemSyncId"] = "SalesOrderItems",
        ["PurchaseOrderSyncId"] = "PurchaseOrders",
        ["SourcePurchaseOrderSyncId"] = "PurchaseOrders",
        ["PurchaseOrderItemSyncId"] = "PurchaseOrderItems",
        ["SourceShipmentSyncId"] = "PurchaseOrderShipments",
        ["ShipmentSyncId"] = "PurchaseOrderShipments",
        ["LocationTransferLogSyncId"] = "LocationTransferLogs",
        ["TransferSyncId"] = "LocationTransferLogs",
        ["ActiveTransferSyncId"] = "LocationTransferLogs",
        ["TransferTemplateSyncId"] = "TransferTemplates",
        // Waypoint references.
        ["CurrentWaypointSyncId"] = "TransferWaypoints",
        ["DestinationWaypointSyncId"] = "TransferWaypoints",
        // BundleTemplate / Bundle / Kit references.
        ["BundleTemplateSyncId"] = "BundleTemplates",
        ["BundleTemplateItemSyncId"] = "BundleTemplateItems",
        ["ParentTemplateItemSyncId"] = "BundleTemplateItems",
        ["BundleSyncId"] = "Bundles",
        ["CreatedBundleSyncId"] = "Bundles",
        ["KitSyncId"] = "Kits",
        ["KitItemSyncId"] = "KitItems",
        ["ParentKitItemSyncId"] = "KitItems",
        ["LaborRateSyncId"] = "LaborRates",
        ["DefaultLaborRateSyncId"] = "LaborRates",
        ["TaskTemplateSyncId"] = "TaskTemplates",
        ["ReceivingSessionSyncId"] = "ReceivingSessions",
        // Payments; refunds reference the original payment via RefundedPaymentSyncId.
        ["PaymentSyncId"] = "Payments",
        ["RefundedPaymentSyncId"] = "Payments",
        // Property and calculation references.
        ["ItemPropertySyncId"] = "ItemProperties",
        ["ItemTemplatePropertySyncId"] = "ItemTemplateProperties",
        ["PropertyCalculationSyncId"] = "PropertyCalculations",
        ["ReferencedPropertySyncId"] = "ItemProperties",
        ["ReferencedTemplatePropertySyncId"] = "ItemTemplateProperties",
        ["PropertyReferenceSyncId"] = "CalculationPropertyReferences",
        // Notification references.
        ["NotificationSyncId"] = "Notifications",
        ["RelatedJobSyncId"] = "Jobs",
        ["RelatedTransferSyncId"] = "LocationTransferLogs",
        ["RelatedInvoiceSyncId"] = "Invoices",
        ["RelatedPurchaseOrderSyncId"] = "PurchaseOrders",
        ["ImportTemplateSyncId"] = "ImportTemplates",
        ["UndoneByActionSyncId"] = "ActionHistory",
        // Identity user references all point at AspNetUsers.
        ["CreatedBySyncId"] = "AspNetUsers",
        ["UpdatedBySyncId"] = "AspNetUsers",
        ["DeletedBySyncId"] = "AspNetUsers",
        ["CompletedBySyncId"] = "AspNetUsers",
        ["InspectedBySyncId"] = "AspNetUsers",
        ["InitiatedBySyncId"] = "AspNetUsers",
        ["ScannedBySyncId"] = "AspNetUsers",
        ["ProcessedBySyncId"] = "AspNetUsers",
        ["ReceivedBySyncId"] = "AspNetUsers",
        ["FailedBySyncId"] = "AspNetUsers",
        ["UserSyncId"] = "AspNetUsers",
        ["RequestedBySyncId"] = "AspNetUsers",
    };

    /// <summary>
    /// (entity type, sync-id property) → target table for fields whose target depends on the
    /// entity they sit on.
    /// </summary>
    private static readonly Dictionary<(string EntityType, string Path), string> _pullTargetTableOverrides = new()
    {
        [("JobEstimatePreInspections", "TemplateSyncId")] = "EstimatePreInspectionTemplates",
        [("EstimatePreInspectionTemplateSections", "TemplateSyncId")] = "EstimatePreInspectionTemplates",
    };

    /// <summary>
    /// (entity type, sync-id property) → local FK property name on that entity.
    /// </summary>
    private static readonly Dictionary<(string EntityType, string Path), string> _pullFkColumnOverrides = new()
    {
        [("LocationTransferItems", "TransferSyncId")] = "LocationTransferLogId",
        [("TransferApprovals", "TransferSyncId")] = "LocationTransferLogId",
        [("TransferWaypoints", "TransferSyncId")] = "LocationTransferLogId",
    };

    /// <summary>
    /// (entity type, FK property) → sync-id property; the inverse of <see cref="_pullFkColumnOverrides"/>.
    /// </summary>
    private static readonly Dictionary<(string EntityType, string FkProperty), string> _pullSyncIdColumnByFkOverrides =
        _pullFkColumnOverrides.ToDictionary(kv => (kv.Key.Item1, kv.Value), kv => kv.Key.Item2);

    /// <summary>
    /// (entity type, sync-id array property) → (target table, local id array property, nullable)
    /// for array-shaped FKs.
    /// </summary>
    private static readonly Dictionary<(string EntityType, string Path), (string TargetTable, string LocalIdArray, bool Nullable)> _pullArrayFkResolutions = new()
    {
        // JobItems / SalesOrderItems preferred items and source locations
        [("JobItems", "PreferredItemSyncIds")] = ("Items", "PreferredItemIds", false),
        [("JobItems", "PreferredSourceLocationSyncIds")] = ("Locations", "PreferredSourceLocationIds", false),
        [("SalesOrderItems", "PreferredSourceLocationSyncIds")] = ("Locations", "PreferredSourceLocationIds", false),
        [("SalesOrderItems", "PreferredItemSyncIds")] = ("Items", "PreferredItemIds", false),
        // Items.DirectCategorySyncIds / ItemTemplates.DirectCategorySyncIds
        [("Items", "DirectCategorySyncIds")]        = ("ItemCategories", "DirectCategoryIds", false),
        [("ItemTemplates", "DirectCategorySyncIds")] = ("ItemCategories", "DirectCategoryIds", false),
        // Invoice.SourceInvoiceSyncIds is Invoice-typed per element.
        [("Invoices", "SourceInvoiceSyncIds")] = ("Invoices", "SourceInvoiceIds", false),
        // LocationTransferItem.GroupedItemSyncIds — Item-typed.
        [("LocationTransferItems", "GroupedItemSyncIds")] = ("Items", "GroupedItemIds", true),
    };

    /// <summary>
    /// Array-FK lookup keyed by (entity type, local id array property), flattened from
    /// <see cref="_pullArrayFkResolutions"/>.
    /// </summary>
    private static readonly Dictionary<(string EntityType, string LocalIdArray), (string Path, string TargetTable, bool Nullable)> _arrayFkByFkCol =
        _pullArrayFkResolutions.ToDictionary(
            kvp => (kvp.Key.EntityType, kvp.Value.LocalIdArray),
            kvp => (kvp.Key.Path, kvp.Value.TargetTable, kvp.Value.Nullable));

    /// <summary>
    /// Junction tables that SyncDeletionLog entries are allowed to target.
    ///
    /// Whitelist is required because the TableName is used to drive a raw SQL DELETE —
    /// without an allowlist an arbitrary client could DELETE arbitrary tables.
    /// </summary>
    private static readonly HashSet<string> AllowedDeletionTargetTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "ItemCategoryAssignments",
        "ItemTemplateCategoryAssignments",
        "TemplateBuilderGlobalCategories",
        "TemplateBuilderPropertyOptionCategories",
        "TaskTemplateLaborRates",
        "TaskTemplateItems",
        "VendorBundleTemplates",
        "SalesOrderSourceLocations",
        "NotificationDismissals",
        "CategoryProperties",
        // Calculation/expression junction tables.
        "CalculationPropertyReferences",
        "CalculationDependencies",
        // Template and transfer junctions.
        "TransferWaypoints",
        "TransferTemplateWaypoints",
        "BundleTemplateItems",
        "KitItems",
        // Invoice-related tables.
        "Invoices",
        "InvoiceLineItems",
        "InvoicePayments",
        "InvoiceNotes",
        // Pre-inspection tables.
        "JobEstimatePreInspections",
        "JobEstimatePreInspectionItems",
        "JobEstimatePreInspectionSnapshots",
    };
}
