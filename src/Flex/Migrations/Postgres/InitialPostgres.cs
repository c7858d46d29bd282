/*
 * Tears down the initial PostgreSQL schema as the Down step of an Entity Framework Core migration.
 * It works in two phases: it first removes named foreign-key constraints among a core group of
 * tables (users, organizations, locations, item categories, template builders, jobs, customers,
 * sales orders and transfer logs), then drops the tables. PostgreSQL refuses to drop a table that
 * another table's foreign key still references, unless the drop cascades. Most tables are
 * therefore removed with dependents ahead of the tables they point to. The core group is dropped
 * last, and some of its principals go before their dependents, which only works because phase one
 * already cut those links.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class InitialPostgres : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two user links on LocationTransferLogs are removed here because AspNetUsers is
            // dropped well before LocationTransferLogs further down; without this step, dropping
            // AspNetUsers would fail while these constraints still point at it.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_AspNetUsers_CompletedById",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_AspNetUsers_InitiatedById",
                table: "LocationTransferLogs");

            // SalesOrders keeps its created-by and updated-by links to AspNetUsers until this
            // point; SalesOrders is dropped after AspNetUsers, so both links must go first.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_AspNetUsers_CreatedById",
                table: "SalesOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_AspNetUsers_UpdatedById",
                table: "SalesOrders");

            // Nine constraints, from Customers down to TemplateBuilders, reference Organizations.
            // Organizations is dropped before every one of those tables, so each of these links
            // has to be removed beforehand or that drop is rejected.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Organizations_OrganizationId",
                table: "Customers");

            migrationBuilder.DropForeignKey(
                name: "FK_ItemCategories_Organizations_OrganizationId",
                table: "ItemCategories");

            migrationBuilder.DropForeignKey(
                name: "FK_Jobs_Organizations_OrganizationId",
                table: "Jobs");

            migrationBuilder.DropForeignKey(
                name: "FK_JobStatusDefinitions_Organizations_OrganizationId",
                table: "JobStatusDefinitions");

            migrationBuilder.DropForeignKey(
                name: "FK_Locations_Organizations_OrganizationId",
                table: "Locations");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Organizations_OrganizationId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTypes_Organizations_OrganizationId",
                table: "LocationTypes");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_Organizations_OrganizationId",
                table: "SalesOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_TemplateBuilders_Organizations_OrganizationId",
                table: "TemplateBuilders");

            // Locations is dropped after Organizations but before Jobs, LocationTransferLogs and
            // TransferWaypoints, so the Jobs job-site link and the following location links are
            // cut first.
            migrationBuilder.DropForeignKey(
                name: "FK_Jobs_Locations_JobSiteLocationId",
                table: "Jobs");

            // LocationTransferLogs points at Locations three times (destination, source and
            // transport vehicle); each is a separate constraint and all three must be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_DestinationLocationId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_SourceLocationId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_TransportVehicleId",
                table: "LocationTransferLogs");

            // TransferWaypoints is the very last table dropped, long after Locations, so its
            // location link has to be removed here.
            migrationBuilder.DropForeignKey(
                name: "FK_TransferWaypoints_Locations_LocationId",
                table: "TransferWaypoints");

            // ItemCategories is dropped just before TemplateBuilders, which still references it
            // through CategoryId, so this link is removed first.
            migrationBuilder.DropForeignKey(
                name: "FK_TemplateBuilders_ItemCategories_CategoryId",
                table: "TemplateBuilders");

            // Jobs is dropped ahead of JobEstimateOptions and LocationTransferLogs, so both of
            // their job links are removed here.
            migrationBuilder.DropForeignKey(
                name: "FK_JobEstimateOptions_Jobs_JobId",
                table: "JobEstimateOptions");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Jobs_JobId",
                table: "LocationTransferLogs");

            // Customers precedes CustomerAddresses and SalesOrders in the final drop order, which
            // requires both customer links to be gone.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerAddresses_Customers_CustomerId",
                table: "CustomerAddresses");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_Customers_CustomerId",
                table: "SalesOrders");

            // CustomerAddresses is dropped before SalesOrders, so the delivery-address link from
            // SalesOrders is removed first.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_CustomerAddresses_DeliveryAddressId",
                table: "SalesOrders");

            // SalesOrders is dropped one step before LocationTransferLogs, which still holds this
            // sales-order link until here.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_SalesOrders_SalesOrderId",
                table: "LocationTransferLogs");

            // Last constraint removed: LocationTransferLogs is dropped before TransferWaypoints,
            // so the waypoint-to-log link must go. After this, none of the constraints dropped
            // above remain to block the core tables.
            migrationBuilder.DropForeignKey(
                name: "FK_TransferWaypoints_LocationTransferLogs_LocationTransferLogId",
                table: "TransferWaypoints");

            // Table drops begin with tables that no remaining table references, so each drop can
            // succeed on its own. Reordering a table ahead of one that still points at it would
            // make PostgreSQL reject the drop.
            migrationBuilder.DropTable(
                name: "ActionHistory");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens");

            migrationBuilder.DropTable(
                name: "CalculationDependencies");

            migrationBuilder.DropTable(
                name: "CategoryProperties");

            migrationBuilder.DropTable(
                name: "CustomCharges");

            migrationBuilder.DropTable(
                name: "CustomRoles");

            migrationBuilder.DropTable(
                name: "GlobalVariables");

            migrationBuilder.DropTable(
                name: "HeaderSynonyms");

            migrationBuilder.DropTable(
                name: "InvoiceLineItems");

            migrationBuilder.DropTable(
                name: "InvoiceNotes");

            migrationBuilder.DropTable(
                name: "InvoicePayments");

            migrationBuilder.DropTable(
                name: "ItemBarcodes");

            migrationBuilder.DropTable(
                name: "ItemCategoryAssignments");

            migrationBuilder.DropTable(
                name: "ItemChangeLogs");

            migrationBuilder.DropTable(
                name: "ItemStockThresholds");

            migrationBuilder.DropTable(
                name: "ItemTemplateBarcodes");

            migrationBuilder.DropTable(
                name: "ItemTemplateCategoryAssignments");

            migrationBuilder.DropTable(
                name: "ItemTemplatePriceTiers");

            migrationBuilder.DropTable(
                name: "ItemTemplateSimilarities");

            migrationBuilder.DropTable(
                name: "JobEstimateOptionCharges");

            migrationBuilder.DropTable(
                name: "JobEstimateOptionLabors");

            migrationBuilder.DropTable(
                name: "JobEstimateOptionMaterials");

            migrationBuilder.DropTable(
                name: "JobEstimatePreInspectionItems");

            migrationBuilder.DropTable(
                name: "JobEstimatePreInspectionSnapshots");

            migrationBuilder.DropTable(
                name: "JobItemModifierSelections");

            migrationBuilder.DropTable(
                name: "JobUpdates");

            migrationBuilder.DropTable(
                name: "LaborItems");

            migrationBuilder.DropTable(
                name: "LocalAuthTokens");

            migrationBuilder.DropTable(
                name: "LocationTransferItems");

            migrationBuilder.DropTable(
                name: "NotificationDismissals");

            migrationBuilder.DropTable(
                name: "OrganizationJobTypes");

            migrationBuilder.DropTable(
                name: "OrganizationSettings");

            migrationBuilder.DropTable(
                name: "PendingFkResolutions");

            migrationBuilder.DropTable(
                name: "PresetProperties");

            migrationBuilder.DropTable(
                name: "PriceTierGroupCalculations");

            migrationBuilder.DropTable(
                name: "PriceTierGroupMembers");

            migrationBuilder.DropTable(
                name: "ReferenceTables");

            migrationBuilder.DropTable(
                name: "SalesOrderShipments");

            migrationBuilder.DropTable(
                name: "SalesOrderSourceLocations");

            migrationBuilder.DropTable(
                name: "SalesOrderTransfers");

            migrationBuilder.DropTable(
                name: "SalesOrderUpdates");

            migrationBuilder.DropTable(
                name: "StockAlerts");

            migrationBuilder.DropTable(
                name: "SyncDeletionLogs");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            migrationBuilder.DropTable(
                name: "TaskTemplateItems");

            migrationBuilder.DropTable(
                name: "TaskTemplateLaborRates");

            migrationBuilder.DropTable(
                name: "TemplateBuilderGlobalCategories");

            migrationBuilder.DropTable(
                name: "TemplateBuilderPropertyOptionCategories");

            migrationBuilder.DropTable(
                name: "TransferApprovals");

            migrationBuilder.DropTable(
                name: "TransferTemplateWaypoints");

            migrationBuilder.DropTable(
                name: "VendorBundleTemplates");

            migrationBuilder.DropTable(
                name: "WebhookLogs");

            // The list now moves to tables that the tables dropped above may reference, so they
            // are removed only after those references are gone.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "CalculationPropertyReferences");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropTable(
                name: "JobEstimatePreInspections");

            migrationBuilder.DropTable(
                name: "ItemTemplateModifierOptions");

            // JobItems and SalesOrderItems come after the option, modifier and shipment tables
            // dropped above, keeping dependents ahead of the tables they use.
            migrationBuilder.DropTable(
                name: "JobItems");

            migrationBuilder.DropTable(
                name: "SalesOrderItems");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PriceTierGroups");

            migrationBuilder.DropTable(
                name: "TaskTemplates");

            migrationBuilder.DropTable(
                name: "TemplateBuilderPropertyOptions");

            migrationBuilder.DropTable(
                name: "TransferTemplates");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "PropertyCalculations");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplateSections");

            migrationBuilder.DropTable(
                name: "ItemTemplateModifierGroups");

            migrationBuilder.DropTable(
                name: "LaborRates");

            migrationBuilder.DropTable(
                name: "TemplateBuilderProperties");

            // Invoices is dropped only after the invoice line items, notes and payments tables
            // removed earlier, so no invoice detail table still points at it.
            migrationBuilder.DropTable(
                name: "Invoices");

            migrationBuilder.DropTable(
                name: "ItemCatalogProperty");

            migrationBuilder.DropTable(
                name: "ItemProperties");

            migrationBuilder.DropTable(
                name: "ItemTemplateProperties");

            migrationBuilder.DropTable(
                name: "EstimatePreInspectionTemplates");

            migrationBuilder.DropTable(
                name: "ItemCatalog");

            migrationBuilder.DropTable(
                name: "BundleTemplateItems");

            // Items follows the barcode, category assignment, change log and stock threshold
            // tables dropped earlier in the list.
            migrationBuilder.DropTable(
                name: "Items");

            migrationBuilder.DropTable(
                name: "KitItems");

            migrationBuilder.DropTable(
                name: "ReceivedItems");

            migrationBuilder.DropTable(
                name: "Kits");

            migrationBuilder.DropTable(
                name: "Bundles");

            migrationBuilder.DropTable(
                name: "PurchaseOrderItems");

            migrationBuilder.DropTable(
                name: "ReceivingSessions");

            migrationBuilder.DropTable(
                name: "BundleTemplates");

            // ItemTemplates is dropped after all the item template detail tables and
            // BundleTemplates, since those could still reference it.
            migrationBuilder.DropTable(
                name: "ItemTemplates");

            migrationBuilder.DropTable(
                name: "PurchaseOrderShipments");

            migrationBuilder.DropTable(
                name: "ImportJobs");

            // PurchaseOrders comes after PurchaseOrderItems, PurchaseOrderShipments and
            // ReceivingSessions, keeping dependents ahead of their principal.
            migrationBuilder.DropTable(
                name: "PurchaseOrders");

            migrationBuilder.DropTable(
                name: "ImportTemplates");

            // Vendors is the last non-core table before the core group is dropped.
            migrationBuilder.DropTable(
                name: "Vendors");

            // AspNetUsers is dropped while SalesOrders and LocationTransferLogs still exist; this
            // succeeds only because their user links were removed at the start.
            migrationBuilder.DropTable(
                name: "AspNetUsers");

            // Organizations is dropped ahead of the nine tables that referenced it, relying on the
            // constraint drops above.
            migrationBuilder.DropTable(
                name: "Organizations");

            // TransferWaypoints still exists here but no longer references Locations, so this drop
            // is allowed.
            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "LocationTypes");

            migrationBuilder.DropTable(
                name: "ItemCategories");

            migrationBuilder.DropTable(
                name: "TemplateBuilders");

            // Jobs goes before JobEstimateOptions and LocationTransferLogs, whose job links were
            // removed in phase one.
            migrationBuilder.DropTable(
                name: "Jobs");

            migrationBuilder.DropTable(
                name: "JobEstimateOptions");

            migrationBuilder.DropTable(
                name: "JobStatusDefinitions");

            // Customers is dropped before CustomerAddresses and SalesOrders, which no longer hold
            // customer links.
            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "CustomerAddresses");

            // SalesOrders is dropped before LocationTransferLogs, whose sales-order link is
            // already gone.
            migrationBuilder.DropTable(
                name: "SalesOrders");

            migrationBuilder.DropTable(
                name: "LocationTransferLogs");

            // TransferWaypoints is dropped last; every table it referenced is already gone, and
            // nothing points at it.
            migrationBuilder.DropTable(
                name: "TransferWaypoints");
        }
    }
}
