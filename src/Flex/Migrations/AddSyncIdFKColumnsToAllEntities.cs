/*
 * Adds nullable TEXT columns whose names end in SyncId to many existing tables, using one
 * AddColumn call in Up for each table and column pair. No default value, index or constraint is
 * given. EF Core's migration runner finds this class through its DbContext and Migration
 * attributes. The attribute's ID sets where the class falls among the other migrations for
 * ApplicationDbContext and is recorded once the migration is applied. Every column allows null, so
 * tables that already hold rows can take the new columns without a backfill. Existing rows read
 * back NULL in each new column until other code writes a value. Nothing here reads, copies or
 * checks data.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260205182932_AddSyncIdFKColumnsToAllEntities")]
    public partial class AddSyncIdFKColumnsToAllEntities : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The calls run in reverse alphabetical order of table name, and each call touches
            // only its own table and column. So no step depends on an earlier one, and the order
            // could be changed without affecting the resulting schema.
            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateSyncId",
                table: "VendorBundleTemplates",
                type: "TEXT",
                nullable: true);

            // A second column on the same table needs a distinct name, because adding a column
            // name the table already has fails when the migration runs. Here VendorSyncId and
            // BundleTemplateSyncId differ, so both apply.
            migrationBuilder.AddColumn<string>(
                name: "VendorSyncId",
                table: "VendorBundleTemplates",
                type: "TEXT",
                nullable: true);

            // Declaring the store type as TEXT with nullable true means an existing
            // TransferWaypoints row simply gains a NULL LocationSyncId. The call supplies no
            // default value and fills no data.
            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "TransferWaypoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferSyncId",
                table: "TransferWaypoints",
                type: "TEXT",
                nullable: true);

            // The same column name, LocationSyncId, is added to several tables. Each AddColumn is
            // scoped by its table argument, so the repeats do not clash. For example,
            // TransferWaypoints and TransferTemplateWaypoints each end up with their own
            // LocationSyncId.
            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "TransferTemplateWaypoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferTemplateSyncId",
                table: "TransferTemplateWaypoints",
                type: "TEXT",
                nullable: true);

            // TransferTemplates receives four columns in the calls from here through
            // SourceLocationSyncId. An existing TransferTemplates row therefore carries four NULLs
            // after Up runs.
            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateSyncId",
                table: "TransferTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DestinationLocationSyncId",
                table: "TransferTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "KitSyncId",
                table: "TransferTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceLocationSyncId",
                table: "TransferTemplates",
                type: "TEXT",
                nullable: true);

            // No foreign-key constraint or index is declared for this column, so the database
            // accepts any string or NULL here. Any link to a TransferSyncId value elsewhere has to
            // be kept by code outside this migration.
            migrationBuilder.AddColumn<string>(
                name: "TransferSyncId",
                table: "TransferApprovals",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "TemplateBuilders",
                type: "TEXT",
                nullable: true);

            // This column goes on TemplateBuilderPropertyOptions, while the next call adds
            // TemplateBuilderSyncId to TemplateBuilderProperties. The two similar names must keep
            // their matching table arguments for each column to land on the intended table.
            migrationBuilder.AddColumn<string>(
                name: "TemplateBuilderPropertySyncId",
                table: "TemplateBuilderPropertyOptions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateBuilderSyncId",
                table: "TemplateBuilderProperties",
                type: "TEXT",
                nullable: true);

            // TaskTemplates gains only DefaultLaborRateSyncId. A separate LaborRateSyncId is added
            // to TaskTemplateLaborRates and LaborItems, so these differently named columns live on
            // different tables.
            migrationBuilder.AddColumn<string>(
                name: "DefaultLaborRateSyncId",
                table: "TaskTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LaborRateSyncId",
                table: "TaskTemplateLaborRates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TaskTemplateSyncId",
                table: "TaskTemplateLaborRates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "TaskTemplateItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TaskTemplateSyncId",
                table: "TaskTemplateItems",
                type: "TEXT",
                nullable: true);

            // StockAlerts gets both ItemTemplateSyncId and LocationSyncId. ItemStockThresholds
            // later gets the same pair under the same names.
            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "StockAlerts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "StockAlerts",
                type: "TEXT",
                nullable: true);

            // SalesOrderTransfers, SalesOrderSourceLocations and SalesOrderShipments each receive
            // SalesOrderSyncId plus one other column. That makes two new nullable columns per
            // table in this block.
            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "SalesOrderTransfers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferSyncId",
                table: "SalesOrderTransfers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "SalesOrderSourceLocations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "SalesOrderSourceLocations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "SalesOrderShipments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferSyncId",
                table: "SalesOrderShipments",
                type: "TEXT",
                nullable: true);

            // CustomerSyncId is added to SalesOrders here and later to Payments, Jobs, Invoices
            // and CustomerAddresses. Each table gets an independent nullable copy, so removing one
            // later does not affect the others.
            migrationBuilder.AddColumn<string>(
                name: "CustomerSyncId",
                table: "SalesOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DeliveryAddressSyncId",
                table: "SalesOrders",
                type: "TEXT",
                nullable: true);

            // SalesOrderItems gains three columns in this block: ItemSyncId, ItemTemplateSyncId
            // and SalesOrderSyncId. All three start as NULL for rows that already exist.
            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "SalesOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "SalesOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "SalesOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PurchaseOrderSyncId",
                table: "ReceivingSessions",
                type: "TEXT",
                nullable: true);

            // ReceivedItems receives four columns in the calls from here through
            // ReceivingSessionSyncId. All of them are optional, so an insert that omits them is
            // still valid against the new schema.
            migrationBuilder.AddColumn<string>(
                name: "CreatedBundleSyncId",
                table: "ReceivedItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DestinationLocationSyncId",
                table: "ReceivedItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PurchaseOrderItemSyncId",
                table: "ReceivedItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReceivingSessionSyncId",
                table: "ReceivedItems",
                type: "TEXT",
                nullable: true);

            // PurchaseOrderSyncId is added to ReceivingSessions, PurchaseOrderShipments and
            // PurchaseOrderItems, and again to Items under the name SourcePurchaseOrderSyncId.
            // These are separate column names, so a query has to use the one defined on each
            // table.
            migrationBuilder.AddColumn<string>(
                name: "PurchaseOrderSyncId",
                table: "PurchaseOrderShipments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReceivingLocationSyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VendorSyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            // PurchaseOrderItems gains four columns: BundleTemplateSyncId, ItemTemplateSyncId,
            // PurchaseOrderSyncId and ShipmentSyncId. Any code that maps this table to an entity
            // must know all four names for reads and writes to line up.
            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateSyncId",
                table: "PurchaseOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "PurchaseOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PurchaseOrderSyncId",
                table: "PurchaseOrderItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ShipmentSyncId",
                table: "PurchaseOrderItems",
                type: "TEXT",
                nullable: true);

            // PropertyCalculations receives two columns whose names differ only by the Template
            // segment, ItemPropertySyncId and ItemTemplatePropertySyncId. Both are nullable, so a
            // row may hold either, both or neither.
            migrationBuilder.AddColumn<string>(
                name: "ItemPropertySyncId",
                table: "PropertyCalculations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplatePropertySyncId",
                table: "PropertyCalculations",
                type: "TEXT",
                nullable: true);

            // Payments gets five columns in the calls from here through SalesOrderSyncId, more
            // than most tables in this migration.
            migrationBuilder.AddColumn<string>(
                name: "CustomerSyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InvoiceSyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            // RefundedPaymentSyncId is placed on Payments itself. Nothing here constrains it to
            // match a value held in another Payments row.
            migrationBuilder.AddColumn<string>(
                name: "RefundedPaymentSyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NotificationSyncId",
                table: "NotificationDismissals",
                type: "TEXT",
                nullable: true);

            // LocationTransferLogs gets six columns from here through TransportVehicleSyncId,
            // including separate SourceLocationSyncId and DestinationLocationSyncId. Because both
            // exist, a log row can hold two different location values at once.
            migrationBuilder.AddColumn<string>(
                name: "CurrentWaypointSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DestinationLocationSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceLocationSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransportVehicleSyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            // LocationTransferItems receives five columns, among them DestinationLocationSyncId
            // and DestinationWaypointSyncId. These are two independent nullable fields, not one
            // shared value.
            migrationBuilder.AddColumn<string>(
                name: "DestinationLocationSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DestinationWaypointSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderItemSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TransferSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            // Locations gains JobSyncId, LocationTypeSyncId and ParentLocationSyncId.
            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "Locations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocationTypeSyncId",
                table: "Locations",
                type: "TEXT",
                nullable: true);

            // ParentLocationSyncId sits on Locations itself. No constraint is added, so a value
            // pointing at a missing or identical row is not rejected by the schema.
            migrationBuilder.AddColumn<string>(
                name: "ParentLocationSyncId",
                table: "Locations",
                type: "TEXT",
                nullable: true);

            // LaborItems gets JobSyncId, LaborRateSyncId and TaskTemplateSyncId, which are three
            // independent nullable strings.
            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "LaborItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LaborRateSyncId",
                table: "LaborItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TaskTemplateSyncId",
                table: "LaborItems",
                type: "TEXT",
                nullable: true);

            // KitItems gains four columns, including ParentKitItemSyncId on the KitItems table
            // itself. Like the other columns here, it is stored as unchecked TEXT.
            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "KitItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "KitItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "KitSyncId",
                table: "KitItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentKitItemSyncId",
                table: "KitItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "JobUpdates",
                type: "TEXT",
                nullable: true);

            // Jobs receives five columns from here through SelectedOptionSyncId. An existing Jobs
            // row therefore gets five NULLs.
            migrationBuilder.AddColumn<string>(
                name: "CustomerAddressSyncId",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CustomerSyncId",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSiteLocationSyncId",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobStatusDefinitionSyncId",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SelectedOptionSyncId",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            // JobItems gains ActualItemSyncId alongside ItemTemplateSyncId and JobSyncId. Those
            // are three separate columns, so filling one leaves the others NULL.
            migrationBuilder.AddColumn<string>(
                name: "ActualItemSyncId",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            // The JobEstimatePreInspection tables follow here. Snapshots and Items each take
            // JobInspectionSyncId, while the parent JobEstimatePreInspections table takes
            // JobSyncId and TemplateSyncId instead.
            migrationBuilder.AddColumn<string>(
                name: "JobInspectionSyncId",
                table: "JobEstimatePreInspectionSnapshots",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "JobEstimatePreInspections",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateSyncId",
                table: "JobEstimatePreInspections",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobInspectionSyncId",
                table: "JobEstimatePreInspectionItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateItemSyncId",
                table: "JobEstimatePreInspectionItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateSectionSyncId",
                table: "JobEstimatePreInspectionItems",
                type: "TEXT",
                nullable: true);

            // EstimateOptionSyncId is added to three option child tables: Materials, Labors and
            // Charges. Materials and Labors each gain one further column, while Charges gets only
            // this one.
            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "JobEstimateOptions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionMaterials",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "JobEstimateOptionMaterials",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionLabors",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LaborRateSyncId",
                table: "JobEstimateOptionLabors",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EstimateOptionSyncId",
                table: "JobEstimateOptionCharges",
                type: "TEXT",
                nullable: true);

            // ItemTemplateSimilarities gains ItemTemplateSyncId and SimilarItemTemplateSyncId, two
            // columns on one row with no rule stopping them from holding the same value.
            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateSimilarities",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SimilarItemTemplateSyncId",
                table: "ItemTemplateSimilarities",
                type: "TEXT",
                nullable: true);

            // ItemTemplates gets CategorySyncId and TemplateBuilderSyncId. The calls that follow
            // add ItemTemplateSyncId to four more ItemTemplate and ItemStock tables.
            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateBuilderSyncId",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateProperties",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "ItemTemplateCategoryAssignments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateCategoryAssignments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "ItemTemplateBarcodes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "ItemStockThresholds",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "ItemStockThresholds",
                type: "TEXT",
                nullable: true);

            // Items receives the most columns of any table here: seven, from ActiveTransferSyncId
            // through TemplateSyncId. Each existing Items row ends Up with seven NULL values.
            migrationBuilder.AddColumn<string>(
                name: "ActiveTransferSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BundleSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentItemSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourcePurchaseOrderSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceShipmentSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateSyncId",
                table: "Items",
                type: "TEXT",
                nullable: true);

            // ItemProperties gains BundleTemplateItemSyncId, ItemSyncId and KitItemSyncId, all
            // nullable, so rows may fill any subset of them.
            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateItemSyncId",
                table: "ItemProperties",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "ItemProperties",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "KitItemSyncId",
                table: "ItemProperties",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "ItemCategoryAssignments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "ItemCategoryAssignments",
                type: "TEXT",
                nullable: true);

            // ItemCategories gets ParentCategorySyncId on its own table and TemplateBuilderSyncId.
            // Neither is indexed, so lookups by these values scan the table unless an index is
            // added elsewhere.
            migrationBuilder.AddColumn<string>(
                name: "ParentCategorySyncId",
                table: "ItemCategories",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TemplateBuilderSyncId",
                table: "ItemCategories",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemSyncId",
                table: "ItemBarcodes",
                type: "TEXT",
                nullable: true);

            // Invoices takes four columns, while InvoicePayments, InvoiceNotes and
            // InvoiceLineItems each take only InvoiceSyncId.
            migrationBuilder.AddColumn<string>(
                name: "CustomerAddressSyncId",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CustomerSyncId",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderSyncId",
                table: "Invoices",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InvoiceSyncId",
                table: "InvoicePayments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InvoiceSyncId",
                table: "InvoiceNotes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "InvoiceSyncId",
                table: "InvoiceLineItems",
                type: "TEXT",
                nullable: true);

            // ImportJobs gains ImportTemplateSyncId and VendorSyncId. VendorSyncId is the same
            // name already added to VendorBundleTemplates and PurchaseOrders, and appears again on
            // BundleTemplates.
            migrationBuilder.AddColumn<string>(
                name: "ImportTemplateSyncId",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VendorSyncId",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);

            // The EstimatePreInspectionTemplate Sections and Items tables each get a single
            // column, TemplateSyncId and SectionSyncId respectively.
            migrationBuilder.AddColumn<string>(
                name: "TemplateSyncId",
                table: "EstimatePreInspectionTemplateSections",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SectionSyncId",
                table: "EstimatePreInspectionTemplateItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CustomerSyncId",
                table: "CustomerAddresses",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "JobSyncId",
                table: "CustomCharges",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "CategoryProperties",
                type: "TEXT",
                nullable: true);

            // CalculationPropertyReferences receives three columns: PropertyCalculationSyncId,
            // ReferencedPropertySyncId and ReferencedTemplatePropertySyncId. All of them are
            // optional strings.
            migrationBuilder.AddColumn<string>(
                name: "PropertyCalculationSyncId",
                table: "CalculationPropertyReferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReferencedPropertySyncId",
                table: "CalculationPropertyReferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReferencedTemplatePropertySyncId",
                table: "CalculationPropertyReferences",
                type: "TEXT",
                nullable: true);

            // CalculationDependencies gains DependentItemSyncId and ReferencedItemSyncId, two
            // nullable columns on the same row with no constraint between them.
            migrationBuilder.AddColumn<string>(
                name: "DependentItemSyncId",
                table: "CalculationDependencies",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReferencedItemSyncId",
                table: "CalculationDependencies",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VendorSyncId",
                table: "BundleTemplates",
                type: "TEXT",
                nullable: true);

            // BundleTemplateItems gets four columns, including ParentTemplateItemSyncId, which is
            // named after its own table's rows. It is stored without any check.
            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateSyncId",
                table: "BundleTemplateItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CategorySyncId",
                table: "BundleTemplateItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "BundleTemplateItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ParentTemplateItemSyncId",
                table: "BundleTemplateItems",
                type: "TEXT",
                nullable: true);

            // The last table, Bundles, receives ActiveTransferSyncId, BundleTemplateSyncId and
            // LocationSyncId. The same ActiveTransferSyncId and LocationSyncId names were also
            // added to Items.
            migrationBuilder.AddColumn<string>(
                name: "ActiveTransferSyncId",
                table: "Bundles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BundleTemplateSyncId",
                table: "Bundles",
                type: "TEXT",
                nullable: true);

            // This is the final call in Up. Once it succeeds, the migration ID can be recorded as
            // applied, and the runner continues with any later migrations in ID order.
            migrationBuilder.AddColumn<string>(
                name: "LocationSyncId",
                table: "Bundles",
                type: "TEXT",
                nullable: true);
        }
    }
}
