/*
 * Supplies the tenant-scoping state, a sync change flag, a static notification hook for direct
 * writes and the entity sets of the application's Identity-based EF Core context. CurrentTenantId
 * decides which organization a query is scoped to. It first checks an explicit override stored on
 * the instance, then falls back to the injected tenant context. TenantScopingEnabled,
 * DirectWriterMode and DirectWriteCompleted are static, so every context instance in the process
 * shares them. The pending-sync flag is per instance: HasPendingSyncChanges reads it and
 * ResetSyncChangeFlag clears it. RaiseDirectWriteCompleted passes each non-empty set of
 * organization sync ids on to the subscribers of DirectWriteCompleted.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;

namespace Flex.Data
{
    public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        // Multi-tenant: Current organization ID for row-level isolation
        private readonly ITenantContext? _tenant;
        /// <summary>
        /// Holds the explicit tenant id given through the CurrentTenantId setter. Null is a
        /// legitimate value here, meaning an unscoped override, so it cannot double as the "not
        /// set" marker.
        /// </summary>
        private int? _tenantOverride;
        /// <summary>
        /// Marks that an override exists, so an override of null can be told apart from no override
        /// at all. The CurrentTenantId setter turns it on, and the getter then returns
        /// _tenantOverride without looking at _tenant.
        /// </summary>
        private bool _tenantOverridden;

        // Sync: Track whether any synced entity was created/modified during SaveChanges
        private bool _hasPendingSyncChanges;

        /// <summary>
        /// The tenant context is optional. When it is null, CurrentTenantId returns null (no tenant
        /// filter) unless an override has been set on this instance.
        /// </summary>
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ITenantContext? tenant = null)
            : base(options)
        {
            // Stored once and only read afterwards by the CurrentTenantId getter, so a context
            // instance keeps the tenant it was built with.
            _tenant = tenant;
        }

        /// <summary>
        /// Protected constructor so derived contexts built from non-generic
        /// DbContextOptions can chain into this base constructor.
        /// </summary>
        protected ApplicationDbContext(DbContextOptions options, ITenantContext? tenant = null)
            : base(options)
        {
            // Mirrors the public constructor so derived contexts resolve CurrentTenantId the same
            // way.
            _tenant = tenant;
        }

        // Multi-tenant: global switch for tenant scoping.
        public static bool TenantScopingEnabled { get; set; } = false;

        /// <summary>
        /// The value is resolved in three steps. An override wins first, then a missing or
        /// system-admin tenant gives null, and otherwise the tenant's organization applies. For
        /// example, with a tenant whose OrganizationId is 7 and no override, the result is 7. After
        /// assigning null, the result is null, even though the tenant still reports 7.
        /// </summary>
        public int? CurrentTenantId
        {
            get
            {
                // This check comes first so an explicit override beats everything, including the
                // system-admin bypass below. A system-admin context can therefore still be pinned
                // to one organization.
                if (_tenantOverridden)
                    return _tenantOverride;

                // System admin: bypass tenant filter
                if (_tenant == null || _tenant.IsSystemAdmin)
                    return null;
                // Reached only for a non-null, non-admin tenant. Its organization id is read on
                // each access rather than cached, so whatever the tenant context reports at that
                // moment is used.
                return _tenant.OrganizationId;
            }
            // Assigning any value, null included, switches the getter to the override path for the
            // rest of this instance's life. No member here switches it back.
            set
            {
                // The value is stored before the flag is raised. Both writes are plain field
                // writes with no locking, so the override is meant for the thread that owns this
                // context.
                _tenantOverride = value;
                // Without this flag, assigning null would be indistinguishable from "never
                // overridden", and the getter would fall back to the tenant context.
                _tenantOverridden = true;
            }
        }

        /// <summary>
        /// Multi-tenant: marks writes from long-lived background writers as direct writes.
        /// </summary>
        public static bool DirectWriterMode { get; set; } = false;

        /// <summary>
        /// Fires after a direct-writer save, carrying the distinct
        /// OrganizationSyncIds it touched.
        /// </summary>
        public static event Action<IReadOnlyCollection<Guid>>? DirectWriteCompleted;

        /// <summary>
        /// An empty collection returns early, so subscribers never receive a notification with no
        /// organizations in it.
        /// </summary>
        internal static void RaiseDirectWriteCompleted(IReadOnlyCollection<Guid> organizationSyncIds)
        {
            if (organizationSyncIds.Count == 0) return;
            // With no subscribers, the null-conditional call does nothing. With subscribers, the
            // handlers run synchronously on the caller's thread in subscription order. An
            // exception from one handler stops the rest and propagates back to the caller.
            DirectWriteCompleted?.Invoke(organizationSyncIds);
        }

        /// <summary>
        /// Sync: True if any synced entity was created or modified since the last
        /// ResetSyncChangeFlag().
        /// </summary>
        public bool HasPendingSyncChanges => _hasPendingSyncChanges;

        /// <summary>
        /// Only clears the flag. A caller that wants to act on sync changes must read
        /// HasPendingSyncChanges before calling this, or the signal is lost.
        /// </summary>
        public void ResetSyncChangeFlag() => _hasPendingSyncChanges = false;

        /// <summary>
        /// EF Core discovers each DbSet property below as an entity set in the model, and DbContext
        /// assigns these public setters itself when the context is constructed. A new entity type
        /// needs a property here, or configuration in the model builder, before it can be queried
        /// through this context.
        /// </summary>
        public DbSet<Item> Items { get; set; }
        public DbSet<ItemBarcode> ItemBarcodes { get; set; }
        public DbSet<ItemProperty> ItemProperties { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<LocationType> LocationTypes { get; set; }
        public DbSet<LocationTransferLog> LocationTransferLogs { get; set; }
        public DbSet<Organization> Organizations { get; set; }
        public DbSet<ItemChangeLog> ItemChangeLogs { get; set; }
        public DbSet<TransferApproval> TransferApprovals { get; set; }
        public DbSet<LocationTransferItem> LocationTransferItems { get; set; }
        public DbSet<PropertyCalculation> PropertyCalculations { get; set; }
        public DbSet<ReferenceTable> ReferenceTables { get; set; }
        public DbSet<BundleTemplate> BundleTemplates { get; set; }
        public DbSet<BundleTemplateItem> BundleTemplateItems { get; set; }
        public DbSet<TransferTemplate> TransferTemplates { get; set; }
        public DbSet<ItemCategory> ItemCategories { get; set; }
        public DbSet<ItemCategoryAssignment> ItemCategoryAssignments { get; set; }
        public DbSet<ItemTemplateCategoryAssignment> ItemTemplateCategoryAssignments { get; set; }
        public DbSet<CategoryProperty> CategoryProperties { get; set; }
        public DbSet<Kit> Kits { get; set; }
        public DbSet<KitItem> KitItems { get; set; }
        public DbSet<CustomRole> CustomRoles { get; set; }
        public DbSet<ItemTemplate> ItemTemplates { get; set; }
        public DbSet<ItemTemplateProperty> ItemTemplateProperties { get; set; }
        public DbSet<ItemTemplateBarcode> ItemTemplateBarcodes { get; set; }
        public DbSet<ItemTemplateSimilarity> ItemTemplateSimilarities { get; set; }
        public DbSet<ItemTemplatePriceTier> ItemTemplatePriceTiers { get; set; }
        public DbSet<PriceTierGroup> PriceTierGroups { get; set; }
        public DbSet<PriceTierGroupMember> PriceTierGroupMembers { get; set; }
        public DbSet<PriceTierGroupCalculation> PriceTierGroupCalculations { get; set; }
        public DbSet<ItemTemplateModifierGroup> ItemTemplateModifierGroups { get; set; }
        public DbSet<ItemTemplateModifierOption> ItemTemplateModifierOptions { get; set; }
        public DbSet<JobItemModifierSelection> JobItemModifierSelections { get; set; }
        public DbSet<TransferWaypoint> TransferWaypoints { get; set; }
        public DbSet<TransferTemplateWaypoint> TransferTemplateWaypoints { get; set; }
        public DbSet<Bundle> Bundles { get; set; }
        public DbSet<Vendor> Vendors { get; set; }
        public DbSet<ImportJob> ImportJobs { get; set; }
        public DbSet<ImportTemplate> ImportTemplates { get; set; }
        public DbSet<PresetProperty> PresetProperties { get; set; }
        public DbSet<HeaderSynonym> HeaderSynonyms { get; set; }
        public DbSet<ItemStockThreshold> ItemStockThresholds { get; set; }
        public DbSet<StockAlert> StockAlerts { get; set; }
        public DbSet<LaborRate> LaborRates { get; set; }
        public DbSet<TaskTemplate> TaskTemplates { get; set; }
        public DbSet<TaskTemplateItem> TaskTemplateItems { get; set; }
        public DbSet<TaskTemplateLaborRate> TaskTemplateLaborRates { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<CustomerAddress> CustomerAddresses { get; set; }
        public DbSet<Payment> Payments { get; set; }
        public DbSet<WebhookLog> WebhookLogs { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<JobStatusDefinition> JobStatusDefinitions { get; set; }
        public DbSet<ScheduleGroup> ScheduleGroups { get; set; }
        public DbSet<ScheduleGroupMember> ScheduleGroupMembers { get; set; }
        public DbSet<JobAssignment> JobAssignments { get; set; }
        public DbSet<JobItem> JobItems { get; set; }
        public DbSet<CustomCharge> CustomCharges { get; set; }
        public DbSet<LaborItem> LaborItems { get; set; }
        public DbSet<OrganizationJobType> OrganizationJobTypes { get; set; }
        public DbSet<Invoice> Invoices { get; set; }
        public DbSet<InvoiceNote> InvoiceNotes { get; set; }
        public DbSet<InvoiceLineItem> InvoiceLineItems { get; set; }
        public DbSet<InvoicePayment> InvoicePayments { get; set; }
        /// <summary>
        /// The property shares its name with its entity type. Inside this class, the bare name
        /// OrganizationSettings therefore refers to this property wherever a value is expected.
        /// </summary>
        public DbSet<OrganizationSettings> OrganizationSettings { get; set; }
        public DbSet<OrganizationModule> OrganizationModules { get; set; }
        public DbSet<JobUpdate> JobUpdates { get; set; }
        public DbSet<OutboundTextMessage> OutboundTextMessages { get; set; }
        public DbSet<ApiKey> ApiKeys { get; set; }
        public DbSet<ApiRequestLog> ApiRequestLogs { get; set; }
        public DbSet<ApiIdempotencyRecord> ApiIdempotencyRecords { get; set; }
        public DbSet<WebhookSubscription> WebhookSubscriptions { get; set; }
        public DbSet<WebhookDelivery> WebhookDeliveries { get; set; }
        public DbSet<EstimatePreInspectionTemplate> EstimatePreInspectionTemplates { get; set; }
        public DbSet<EstimatePreInspectionTemplateSection> EstimatePreInspectionTemplateSections { get; set; }
        public DbSet<EstimatePreInspectionTemplateItem> EstimatePreInspectionTemplateItems { get; set; }
        public DbSet<JobEstimatePreInspection> JobEstimatePreInspections { get; set; }
        public DbSet<JobEstimatePreInspectionItem> JobEstimatePreInspectionItems { get; set; }
        public DbSet<JobEstimatePreInspectionSnapshot> JobEstimatePreInspectionSnapshots { get; set; }
        public DbSet<JobEstimateOption> JobEstimateOptions { get; set; }
        public DbSet<JobEstimateOptionMaterial> JobEstimateOptionMaterials { get; set; }
        public DbSet<JobEstimateOptionLabor> JobEstimateOptionLabors { get; set; }
        public DbSet<JobEstimateOptionCharge> JobEstimateOptionCharges { get; set; }
        public DbSet<CalculationPropertyReference> CalculationPropertyReferences { get; set; }
        public DbSet<CalculationDependency> CalculationDependencies { get; set; }
        /// <summary>
        /// The property name differs from the entity type name ActionHistoryEntry. By EF Core
        /// convention, the table takes the property name unless the model configuration says
        /// otherwise, so renaming this property can change the mapped table.
        /// </summary>
        public DbSet<ActionHistoryEntry> ActionHistory { get; set; }
        public DbSet<SystemSetting> SystemSettings { get; set; }
        public DbSet<Notification> Notifications { get; set; }
        public DbSet<NotificationDismissal> NotificationDismissals { get; set; }
        public DbSet<SalesOrder> SalesOrders { get; set; }
        public DbSet<SalesOrderItem> SalesOrderItems { get; set; }
        public DbSet<SalesOrderTransfer> SalesOrderTransfers { get; set; }
        public DbSet<SalesOrderShipment> SalesOrderShipments { get; set; }
        public DbSet<SalesOrderSourceLocation> SalesOrderSourceLocations { get; set; }
        public DbSet<SalesOrderUpdate> SalesOrderUpdates { get; set; }
        public DbSet<PurchaseOrder> PurchaseOrders { get; set; }
        public DbSet<PurchaseOrderItem> PurchaseOrderItems { get; set; }
        public DbSet<PurchaseOrderShipment> PurchaseOrderShipments { get; set; }
        public DbSet<VendorBundleTemplate> VendorBundleTemplates { get; set; }
        public DbSet<ReceivingSession> ReceivingSessions { get; set; }
        public DbSet<ReceivedItem> ReceivedItems { get; set; }
        /// <summary>
        /// Like every set above, queries through this property still pass through whatever global
        /// query filters the model configures for its entity type. Having a DbSet alone does not
        /// add tenant filtering.
        /// </summary>
        public DbSet<GlobalVariable> GlobalVariables { get; set; }

        // Template Builder tables
        public DbSet<TemplateBuilder> TemplateBuilders { get; set; }
        /// <summary>
        /// The property, option and category sets below form the data behind each template builder.
        /// Each one is a separate set, so queries must join them explicitly or include related
        /// navigations.
        /// </summary>
        public DbSet<TemplateBuilderProperty> TemplateBuilderProperties { get; set; }
        public DbSet<TemplateBuilderPropertyOption> TemplateBuilderPropertyOptions { get; set; }
        public DbSet<TemplateBuilderPropertyOptionCategory> TemplateBuilderPropertyOptionCategories { get; set; }
        /// <summary>
        /// Global categories get their own set rather than hanging off a single property option, so
        /// they can be queried without loading any builder.
        /// </summary>
        public DbSet<TemplateBuilderGlobalCategory> TemplateBuilderGlobalCategories { get; set; }

        // Sync: Delta-sync deletion tracking
        public DbSet<SyncDeletionLog> SyncDeletionLogs { get; set; }

        // Production-sync auth recovery (encrypted token cache)
        public DbSet<LocalAuthToken> LocalAuthTokens { get; set; }

        // Sync FK-gap fix: parked rows whose reference could not be resolved yet.
        public DbSet<PendingFkResolution> PendingFkResolutions { get; set; }
    }
}
