/*
 * Holds the process-wide state and lookup tables the partial SyncService shares around push and
 * pull: JSON settings, per-organization locks, session counters, live progress, and maps that turn
 * a sync-id column into its target table or scalar foreign-key column. Every field is static, so
 * all SyncService instances in the process share the same locks, counters and progress entries,
 * keyed by organization id. The override dictionaries key on (entity, column) pairs for cases the
 * general case-insensitive column map cannot express. Two reverse indexes are built from them with
 * ToDictionary when the type initializes, so they must stay declared after their sources in this
 * file: static initializers run in textual order, and a source that is still null would throw. A
 * duplicate derived key would also make ToDictionary throw and the whole type fail to initialize.
 * The small helpers at the end build conflicts from push results, collect wanted deletion ids per
 * table and release an org lock exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flex.Helpers;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex.Services;

/// <summary>
/// Synchronization service for line-level queue sync operations
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// One shared instance for the whole process. Property names are written in camelCase, and
    /// matching on read ignores case, so "Stored" and "stored" bind alike. Null properties are left
    /// out of the output. Reference cycles are cut instead of throwing, and payloads nested deeper
    /// than 32 levels fail with a JsonException. Once an options instance has been used,
    /// System.Text.Json makes it read-only, so these settings cannot be changed later at runtime.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        MaxDepth = 32
    };

    // Per-org semaphores to serialize concurrent push batches and prevent deadlocks.
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _orgSyncLocks = new();

    /// <summary>
    /// Progress indicator for a sync batch that is currently running.
    /// </summary>
    public sealed class SyncProgress
    {
        /// <summary>
        /// Initialized so the phase is never null, even before the first phase is assigned. The
        /// object is mutable and stored by reference in _syncProgress, so whoever holds the entry
        /// can update it in place without replacing the dictionary value.
        /// </summary>
        public string Phase { get; set; } = "";
        public int Batch { get; set; }
        /// <summary>
        /// Counts the entities applied so far; nothing here enforces that it only grows or that it
        /// resets between batches.
        /// </summary>
        public int EntitiesApplied { get; set; }
        /// <summary>
        /// Holds DateTime.MinValue until it is assigned, and the DateTimeKind is not checked here.
        /// Any elapsed time computed from it is only meaningful after the start time has been set.
        /// </summary>
        public DateTime StartedUtc { get; set; }
    }

    // orgId → number of active sync sessions for that org.
    private static readonly ConcurrentDictionary<int, int> _activeSyncSessions = new();

    // orgId → live per-batch progress.
    private static readonly ConcurrentDictionary<int, SyncProgress> _syncProgress = new();

    // Entity types that carry a self-referential FK.
    private static readonly Type[] _selfReferentialEntities =
    [
        typeof(ItemCategory),
        typeof(ScheduleGroup),
        typeof(Location),
        typeof(Item),
        typeof(BundleTemplateItem),
        typeof(KitItem)
    ];

    /// <summary>
    /// Backend version, read once at startup so pull responses can embed it.
    /// </summary>
    private static readonly string _appVersion = GetAppVersion();

    // Pull-side self-referential FKs per entity type.
    private static readonly Dictionary<string, (string SyncFkCol, string FkCol, string TableName)> _selfReferentialPullTypes = new()
    {
        // entityType → (FK sync-id column name, FK scalar column name, target entity plural)
        ["itemCategories"]       = ("ParentCategorySyncId", "ParentCategoryId", "ItemCategories"),
        ["scheduleGroups"]       = ("ParentGroupSyncId",    "ParentGroupId",    "ScheduleGroups"),
        ["itemTemplates"]        = ("ParentTemplateSyncId", "ParentTemplateId", "ItemTemplates"),
        ["locations"]            = ("ParentLocationSyncId", "ParentLocationId", "Locations"),
        ["items"]                = ("ParentItemSyncId",     "ParentItemId",     "Items"),
        ["bundleTemplateItems"]  = ("ParentTemplateItemSyncId", "ParentTemplateItemId", "BundleTemplateItems"),
        ["kitItems"]             = ("ParentKitItemSyncId",  "ParentKitItemId",  "KitItems"),
        ["payments"]             = ("RefundedPaymentSyncId", "RefundedPaymentId", "Payments"),
        ["invoices"]             = ("ConsolidatedIntoInvoiceSyncId", "ConsolidatedIntoInvoiceId", "Invoices"),
    };

    // Pull-side map of sync-id column name → target table.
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
        ["LeadSourceSyncId"] = "LeadSources",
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
        ["TemplateSyncId"] = "ItemTemplates",
        ["ItemTemplateSyncId"] = "ItemTemplates",
        ["SimilarItemTemplateSyncId"] = "ItemTemplates",
        ["ParentTemplateSyncId"] = "ItemTemplates",
        ["PriceTierGroupSyncId"] = "PriceTierGroups",
        ["ModifierGroupSyncId"] = "ItemTemplateModifierGroups",
        ["ModifierOptionSyncId"] = "ItemTemplateModifierOptions",
        ["JobItemSyncId"] = "JobItems",
        ["TemplateBuilderSyncId"] = "TemplateBuilders",
        ["TemplateBuilderPropertySyncId"] = "TemplateBuilderProperties",
        ["TemplateBuilderPropertyOptionSyncId"] = "TemplateBuilderPropertyOptions",
        ["JobSyncId"] = "Jobs",
        ["JobStatusDefinitionSyncId"] = "JobStatusDefinitions",
        ["ProgressTagSyncId"] = "JobProgressTags",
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
        ["CurrentWaypointSyncId"] = "TransferWaypoints",
        ["DestinationWaypointSyncId"] = "TransferWaypoints",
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
        ["PaymentSyncId"] = "Payments",
        ["RefundedPaymentSyncId"] = "Payments",
        ["ItemPropertySyncId"] = "ItemProperties",
        ["ItemTemplatePropertySyncId"] = "ItemTemplateProperties",
        ["PropertyCalculationSyncId"] = "PropertyCalculations",
        ["ReferencedPropertySyncId"] = "ItemProperties",
        ["ReferencedTemplatePropertySyncId"] = "ItemTemplateProperties",
        ["PropertyReferenceSyncId"] = "CalculationPropertyReferences",
        ["NotificationSyncId"] = "Notifications",
        ["RelatedJobSyncId"] = "Jobs",
        ["RelatedTransferSyncId"] = "LocationTransferLogs",
        ["RelatedInvoiceSyncId"] = "Invoices",
        ["RelatedPurchaseOrderSyncId"] = "PurchaseOrders",
        ["ImportTemplateSyncId"] = "ImportTemplates",
        ["UndoneByActionSyncId"] = "ActionHistory",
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

    // Per-pair target-table overrides for sync-id column names whose default target
    // table is wrong for a given entity.
    private static readonly Dictionary<(string EntityName, string SyncIdCol), string> _pullTargetTableOverrides = new()
    {
        // JobEstimatePreInspections and EstimatePreInspectionTemplateSections both reference
        // EstimatePreInspectionTemplates through their "TemplateSyncId" columns.
        [("JobEstimatePreInspections", "TemplateSyncId")] = "EstimatePreInspectionTemplates",
        [("EstimatePreInspectionTemplateSections", "TemplateSyncId")] = "EstimatePreInspectionTemplates",
    };

    // (EntityName, FkSyncIdColumn) → scalar FK column, for sync-id columns whose name
    // doesn't strip-suffix to the scalar FK column name.
    private static readonly Dictionary<(string EntityName, string FkSyncIdColumn), string> _pullFkColumnOverrides = new()
    {
        // LocationTransferItems / TransferApprovals / TransferWaypoints target
        // LocationTransferLog whose FK is LocationTransferLogId, not TransferId.
        [("LocationTransferItems", "TransferSyncId")] = "LocationTransferLogId",
        [("TransferApprovals",   "TransferSyncId")]   = "LocationTransferLogId",
        [("TransferWaypoints",   "TransferSyncId")]   = "LocationTransferLogId",
    };

    // Reverse of _pullFkColumnOverrides: (EntityName, scalar FK column) → sync-id column.
    private static readonly Dictionary<(string EntityName, string FkColumn), string> _pullSyncIdColumnByFkOverrides = _pullFkColumnOverrides
        .ToDictionary(
            kv => (kv.Key.EntityName, kv.Value),
            kv => kv.Key.FkSyncIdColumn);

    // Array FKs: (owner, sync-id array column) → (target table, scalar id array column, flag-only).
    private static readonly Dictionary<(string EntityName, string FkName), (string TargetEntity, string ScalarColumn, bool FlagOnly)> _pullArrayFkResolutions = new()
    {
        [("JobItems", "PreferredItemSyncIds")] = ("Items", "PreferredItemIds", false),
        [("JobItems", "PreferredSourceLocationSyncIds")] = ("Locations", "PreferredSourceLocationIds", false),
        [("SalesOrderItems", "PreferredSourceLocationSyncIds")] = ("Locations", "PreferredSourceLocationIds", false),
        [("SalesOrderItems", "PreferredItemSyncIds")] = ("Items", "PreferredItemIds", false),
        [("Items", "DirectCategorySyncIds")] = ("ItemCategories", "DirectCategoryIds", false),
        [("ItemTemplates", "DirectCategorySyncIds")] = ("ItemCategories", "DirectCategoryIds", false),
        [("Invoices", "SourceInvoiceSyncIds")] = ("Invoices", "SourceInvoiceIds", false),
        [("LocationTransferItems", "GroupedItemSyncIds")] = ("Items", "GroupedItemIds", true),
    };

    // Index of _pullArrayFkResolutions by (owner, ID-column-name).
    private static readonly Dictionary<(string EntityName, string IdColName), (string SyncIdCol, string TargetTable, bool IsCommaSeparated)> _arrayFkByFkCol = _pullArrayFkResolutions
        .ToDictionary(
            kvp => (kvp.Key.EntityName, kvp.Value.ScalarColumn),
            kvp => (kvp.Key.FkName, kvp.Value.TargetEntity, kvp.Value.FlagOnly));

    /// <summary>
    /// Tables that deletion entries are allowed to target during sync.
    /// </summary>
    internal static readonly HashSet<string> AllowedDeletionTargetTables = new(StringComparer.OrdinalIgnoreCase)
    {
        // Join tables
        "ItemCategoryAssignments", "ItemTemplateCategoryAssignments",
        "TemplateBuilderGlobalCategories", "TemplateBuilderPropertyOptionCategories",
        "TaskTemplateLaborRates", "TaskTemplateItems", "VendorBundleTemplates",
        "SalesOrderSourceLocations", "NotificationDismissals", "CategoryProperties",
        "CalculationPropertyReferences", "CalculationDependencies", "TransferWaypoints",
        "TransferTemplateWaypoints",
        // Hard dependents
        "BundleTemplateItems", "KitItems",
        "Invoices",           "InvoiceLineItems", "InvoicePayments", "InvoiceNotes",
        "JobEstimatePreInspections", "JobEstimatePreInspectionItems", "JobEstimatePreInspectionSnapshots",
        "ItemTemplateProperties", "ItemProperties", "PropertyCalculations",
        "ItemStockThresholds",
        "Kits", "TransferTemplates",
        "JobUpdates", "CustomerTags", "JobTags"
    };

    /// <summary>
    /// Entity type names in camelCase, grouped by the tier comments from foundation types with no
    /// dependencies down to complex and miscellaneous ones. The order is the point of the list: a
    /// type that references another is meant to appear after it. Tiers cannot express a row
    /// pointing at another row of the same type, such as a child item or a parent category; those
    /// pairs are described separately in _selfReferentialPullTypes. Exposed as IReadOnlyList so
    /// callers can read the order but cannot change it through this field.
    /// </summary>
    public static readonly IReadOnlyList<string> AllEntityTypeNames = [
        // Foundation entities (no dependencies)
        "aspNetUsers",
        "leadSources",
        "locationTypes",
        "itemCategories",
        "customers",
        "vendors",
        "laborRates",
        "customRoles",
        "organizationSettings",
        "organizationJobTypes",
        "globalVariables",
        "jobStatusDefinitions",
        "headerSynonyms",
        "presetProperties",
        "referenceTables",
        "templateBuilders",
        "estimatePreInspectionTemplates",
        "priceTierGroups",
        "jobProgressTags",
        "organizationModules",
        "scheduleGroups",
        "reminderTasks",
        "tags",
        "locations",

        // First dependency tier
        "customerAddresses",
        "itemTemplates",
        "bundleTemplates",
        "kits",
        "transferTemplates",
        "taskTemplates",
        "importTemplates",
        "templateBuilderProperties",
        "categoryProperties",
        "estimatePreInspectionTemplateSections",
        "scheduleGroupMembers",
        "customerTags",

        // Second dependency tier
        "items",
        "templateBuilderPropertyOptions",
        "itemTemplateProperties",
        "itemTemplateBarcodes",
        "bundleTemplateItems",
        "kitItems",
        "transferTemplateWaypoints",
        "taskTemplateItems",
        "taskTemplateLaborRates",
        "estimatePreInspectionTemplateItems",
        "itemTemplatePriceTiers",
        "priceTierGroupMembers",
        "priceTierGroupCalculations",
        "itemTemplateModifierGroups",

        // Third dependency tier
        "itemProperties",
        "itemBarcodes",
        "itemChangeLogs",
        "itemStockThresholds",
        "itemTemplateSimilarities",
        "itemCategoryAssignments",
        "itemTemplateCategoryAssignments",

        // Complex entities
        "bundles",
        "jobs",
        "salesOrders",
        "purchaseOrders",
        "propertyCalculations",
        "templateBuilderPropertyOptionCategories",
        "templateBuilderGlobalCategories",

        // Misc entities
        "notifications",
        "stockAlerts",
        "itemTemplateModifierOptions",
        "jobAssignments",
        "jobTags",
        "locationTransferLogs",
        "invoices",
        "jobItems",
        "laborItems",
        "customCharges",
        "jobUpdates",
        "outboundTextMessages",
        "salesOrderUpdates",
        "jobEstimateOptions",
        "jobEstimatePreInspections",
        "salesOrderItems",
        "salesOrderSourceLocations",
        "purchaseOrderItems",
        "purchaseOrderShipments",
        "calculationPropertyReferences",
        "actionHistory",
        "notificationDismissals",
        "vendorBundleTemplates",
        "importJobs",
        "leads",
        "locationTransferItems",
        "transferApprovals",
        "transferWaypoints",
        "invoiceLineItems",
        "invoiceNotes",
        "invoicePayments",
        "payments",
        "salesOrderTransfers",
        "salesOrderShipments",
        "receivingSessions",
        "jobEstimateOptionMaterials",
        "jobEstimateOptionLabors",
        "jobEstimateOptionCharges",
        "jobEstimatePreInspectionItems",
        "jobEstimatePreInspectionSnapshots",
        "calculationDependencies",
        "jobItemModifierSelections",
        "leadMessages",
        "receivedItems",
        "syncDeletionLogs"
    ];

    /// <summary>
    /// Builds a <see cref="SyncConflict"/> from a push conflict reported by the server.
    /// </summary>
    internal static SyncConflict MakeSyncConflict(SyncPushConflict c, string description) => new()
    {
        EntityType = c.EntityType,
        SyncId = c.SyncId,
        LocalVersion = c.LocalVersion,
        RemoteVersion = c.ServerVersion,
        Description = description
    };

    /// <summary>
    /// Adds a sync-id to the "wanted" set for the given table.
    /// </summary>
    private static void AddDeletionWanted(
        string table,
        Guid syncId,
        ref ReconcilePendingFKsResponse reconcile)
    {
        // Looks up the table's bucket first, so repeated calls for the same table reuse one set
        // rather than replacing it. Whether "Items" and "items" count as the same key depends on
        // the comparer the wanted dictionary was created with, which is not set here.
        if (!reconcile.wanted.TryGetValue(table, out var bucket))
        {
            // The chained assignment stores the new empty set in the dictionary and also keeps it
            // in bucket, so the Add below lands in the stored set. For example, the first call for
            // ("Items", A) creates the bucket and holds {A}. A second call with A leaves {A}, and
            // a call with B gives {A, B}.
            reconcile.wanted[table] = bucket = [];
        }
        bucket.Add(syncId); // HashSet dedupes repeated wanted guids
    }

    /// <summary>
    /// Releases the per-org semaphore once on dispose.
    /// </summary>
    private sealed class OrgLockHandle : IDisposable
    {
        /// <summary>
        /// Nullable so that Dispose can clear it; once it is null, the handle no longer owns a
        /// release.
        /// </summary>
        private SemaphoreSlim? _semaphore;

        /// <summary>
        /// The constructor does not wait on the semaphore. The caller must already have entered it
        /// before wrapping it, otherwise Dispose would release a count that was never taken. For a
        /// semaphore created with a maximum count, such a release can also throw
        /// SemaphoreFullException.
        /// </summary>
        public OrgLockHandle(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        /// <summary>
        /// Intended for a using block, so the org lock is released even when the protected batch
        /// throws.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange swaps in null and returns the previous value atomically. Only
            // the first Dispose, even among concurrent callers, gets the semaphore and calls
            // Release; later calls see null and do nothing. Without this, a double dispose would
            // release twice and let two batches for the same organization run at once.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }

    /// <summary>
    /// A reference type, so every method handed the same tracker sees the others' changes to
    /// RemainingCapacity without the value having to be returned.
    /// </summary>
    private class BatchTracker
    {
        /// <summary>
        /// No range is enforced here; keeping the value within the intended capacity, including not
        /// letting it drop below zero, is up to the code that changes it.
        /// </summary>
        public int RemainingCapacity { get; set; }
    }

    /// <summary>
    /// Sealed and private, so it only shapes a result read inside SyncService.
    /// </summary>
    private sealed class LedgerEntriesResponse
    {
        /// <summary>
        /// Has no initializer, so it stays null until assigned, for example when a payload is
        /// deserialized without this property. Readers must handle null before enumerating it. When
        /// it is set, HashSet gives constant-time membership checks and holds each Guid only once.
        /// </summary>
        public HashSet<Guid> Stored { get; set; }
    }
}
