/*
 * Provides the Entity Framework Core context for the application, built on ASP.NET Core Identity's
 * IdentityDbContext for ApplicationUser and exposing one DbSet per entity. Each instance works out
 * a tenant id: an explicitly assigned value wins, otherwise the injected ITenantContext supplies
 * its OrganizationId, and a missing context or a system admin yields null. TenantScopingEnabled,
 * DirectWriterMode and the DirectWriteCompleted event are static, so they are shared by every
 * context in the process rather than set per request. A per-instance pending-sync flag can be read
 * through HasPendingSyncChanges and cleared through ResetSyncChangeFlag.
 */
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Flex.Data;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// May be null because both constructors default the tenant argument to null; CurrentTenantId
    /// treats null the same as a system admin and returns no tenant.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Holds the value assigned through CurrentTenantId; null here is a valid override, so it only
    /// counts when _tenantOverridden is true.
    /// </summary>
    private int? _tenantOverride;
    /// <summary>
    /// Tells an override to null apart from no override. For example, after CurrentTenantId = null,
    /// the getter returns null even if _tenant reports OrganizationId 5.
    /// </summary>
    private bool _tenantOverridden;
    /// <summary>
    /// Backs HasPendingSyncChanges; ResetSyncChangeFlag sets it to false.
    /// </summary>
    private bool _hasPendingSyncChanges;

    /// <summary>
    /// Constructor with typed options for dependency injection; the tenant context is optional, so
    /// a context created without one resolves no tenant.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ITenantContext tenant = null)
        : base(options)
    {
        _tenant = tenant;
    }

    /// <summary>
    /// Protected constructor taking non-generic options, so a derived context type can pass its own
    /// options while keeping the same tenant handling.
    /// </summary>
    protected ApplicationDbContext(DbContextOptions options, ITenantContext tenant = null)
        : base(options)
    {
        _tenant = tenant;
    }

    /// <summary>
    /// Static and settable, so a change here affects every context instance in the process, not
    /// just the one being used.
    /// </summary>
    public static bool TenantScopingEnabled { get; set; }

    /// <summary>
    /// Resolution order: override first, then the injected tenant context, with null meaning no
    /// single organization.
    /// </summary>
    public int? CurrentTenantId
    {
        get
        {
            // Once set, the override stays in force for the rest of this instance's life; no shown
            // member clears _tenantOverridden.
            if (_tenantOverridden)
            {
                return _tenantOverride;
            }

            // A system admin gets null, the same result as having no tenant context at all.
            if (_tenant == null || _tenant.IsSystemAdmin)
            {
                return null;
            }

            return _tenant.OrganizationId;
        }
        set
        {
            // Every assignment sets both fields, so assigning null still counts as an override
            // rather than restoring the injected tenant.
            _tenantOverride = value;
            _tenantOverridden = true;
        }
    }

    /// <summary>
    /// Static like TenantScopingEnabled, so this mode is process-wide and shared across all
    /// contexts and threads.
    /// </summary>
    public static bool DirectWriterMode { get; set; }

    /// <summary>
    /// Static event: handlers stay attached across all context instances until they are removed,
    /// and each raise passes the organization sync ids involved.
    /// </summary>
    public static event Action<IReadOnlyCollection<Guid>> DirectWriteCompleted;

    /// <summary>
    /// Internal, so only code in this assembly can raise the event. The argument is read directly,
    /// and a null collection throws when Count is read.
    /// </summary>
    internal static void RaiseDirectWriteCompleted(IReadOnlyCollection<Guid> organizationSyncIds)
    {
        // An empty collection returns early, so handlers only ever receive at least one id.
        if (organizationSyncIds.Count == 0)
        {
            return;
        }

        // The null-conditional call does nothing when no handler is subscribed; an exception
        // thrown by a handler propagates to the caller.
        DirectWriteCompleted?.Invoke(organizationSyncIds);
    }

    /// <summary>
    /// Read-only view of the per-instance flag; the static writer settings are not part of it.
    /// </summary>
    public bool HasPendingSyncChanges => _hasPendingSyncChanges;

    /// <summary>
    /// Only lowers the flag; the shown members never raise it.
    /// </summary>
    public void ResetSyncChangeFlag()
    {
        _hasPendingSyncChanges = false;
    }

    /// <summary>
    /// With default conventions, EF Core discovers each entity type from these DbSet properties and
    /// names its table after the property.
    /// </summary>
    public DbSet<Item> Items { get; set; }
    public DbSet<ItemBarcode> ItemBarcodes { get; set; }
    public DbSet<ItemProperty> ItemProperties { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<LocationType> LocationTypes { get; set; }
    public DbSet<LocationTransferLog> LocationTransferLogs { get; set; }
    /// <summary>
    /// Organizations are the tenants whose id CurrentTenantId resolves to through the injected
    /// tenant context.
    /// </summary>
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
    public DbSet<BarcodeType> BarcodeTypes { get; set; }
    public DbSet<SubUnitConfig> SubUnitConfigs { get; set; }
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
    /// <summary>
    /// Webhook logs are listed separately from the WebhookSubscriptions and WebhookDeliveries sets
    /// further down.
    /// </summary>
    public DbSet<WebhookLog> WebhookLogs { get; set; }
    public DbSet<Job> Jobs { get; set; }
    public DbSet<JobStatusDefinition> JobStatusDefinitions { get; set; }
    public DbSet<JobProgressTag> JobProgressTags { get; set; }
    public DbSet<ScheduleGroup> ScheduleGroups { get; set; }
    public DbSet<ScheduleGroupMember> ScheduleGroupMembers { get; set; }
    public DbSet<JobAssignment> JobAssignments { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<CustomerTag> CustomerTags { get; set; }
    public DbSet<JobTag> JobTags { get; set; }
    public DbSet<LeadSource> LeadSources { get; set; }
    public DbSet<UserReportPreference> UserReportPreferences { get; set; }
    public DbSet<ReminderTask> ReminderTasks { get; set; }
    public DbSet<JobItem> JobItems { get; set; }
    public DbSet<CustomCharge> CustomCharges { get; set; }
    public DbSet<LaborItem> LaborItems { get; set; }
    public DbSet<OrganizationJobType> OrganizationJobTypes { get; set; }
    public DbSet<Invoice> Invoices { get; set; }
    public DbSet<InvoiceNote> InvoiceNotes { get; set; }
    public DbSet<InvoiceLineItem> InvoiceLineItems { get; set; }
    public DbSet<InvoicePayment> InvoicePayments { get; set; }
    public DbSet<InvoiceLedgerEntry> InvoiceLedgerEntries { get; set; }
    public DbSet<OrganizationSettings> OrganizationSettings { get; set; }
    public DbSet<OrganizationModule> OrganizationModules { get; set; }
    public DbSet<JobUpdate> JobUpdates { get; set; }
    public DbSet<OutboundTextMessage> OutboundTextMessages { get; set; }
    public DbSet<Lead> Leads { get; set; }
    public DbSet<LeadMessage> LeadMessages { get; set; }
    public DbSet<ApiKey> ApiKeys { get; set; }
    public DbSet<ApiRequestLog> ApiRequestLogs { get; set; }
    /// <summary>
    /// Idempotency records sit beside API keys and request logs, as their own set.
    /// </summary>
    public DbSet<ApiIdempotencyRecord> ApiIdempotencyRecords { get; set; }
    public DbSet<PlatformAdminApiKey> PlatformAdminApiKeys { get; set; }
    public DbSet<AdminImportRecord> AdminImportRecords { get; set; }
    public DbSet<WebhookSubscription> WebhookSubscriptions { get; set; }
    public DbSet<WebhookDelivery> WebhookDeliveries { get; set; }
    public DbSet<OrganizationExportSchedule> OrganizationExportSchedules { get; set; }
    public DbSet<OrganizationExportDownload> OrganizationExportDownloads { get; set; }
    public DbSet<AutomationRule> AutomationRules { get; set; }
    public DbSet<AutomationRun> AutomationRuns { get; set; }
    public DbSet<OrganizationAdminRemovalRequest> OrganizationAdminRemovalRequests { get; set; }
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
    /// The property name differs from the entity type name, so under default conventions the table
    /// takes the name ActionHistory rather than a name derived from ActionHistoryEntry.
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
    public DbSet<GlobalVariable> GlobalVariables { get; set; }
    public DbSet<TemplateBuilder> TemplateBuilders { get; set; }
    public DbSet<TemplateBuilderProperty> TemplateBuilderProperties { get; set; }
    public DbSet<TemplateBuilderPropertyOption> TemplateBuilderPropertyOptions { get; set; }
    public DbSet<TemplateBuilderPropertyOptionCategory> TemplateBuilderPropertyOptionCategories { get; set; }
    public DbSet<TemplateBuilderGlobalCategory> TemplateBuilderGlobalCategories { get; set; }
    /// <summary>
    /// Deletion log entries are stored in their own set, separate from the entities they refer to.
    /// </summary>
    public DbSet<SyncDeletionLog> SyncDeletionLogs { get; set; }
    public DbSet<LocalAuthToken> LocalAuthTokens { get; set; }
    /// <summary>
    /// Last entity set of the context; a new entity needs its own DbSet here, or another
    /// configuration, before EF Core maps it.
    /// </summary>
    public DbSet<PendingFkResolution> PendingFkResolutions { get; set; }
}
