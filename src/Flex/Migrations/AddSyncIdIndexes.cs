/*
 * Adds a single-column, non-unique index on the SyncId column of each of ninety tables when the
 * migration is applied, and removes the same ninety indexes when it is reverted. The DbContext and
 * Migration attributes bind the class to ApplicationDbContext and give it the identifier by which
 * Entity Framework Core orders it among that context's migrations and records it in the migrations
 * history table. Up and Down form a strict pair: each index Up creates is dropped by Down under
 * the same name and table, in the same order. Neither method adds, alters or removes columns or
 * rows, so every SyncId column must already exist before Up runs.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260606062847_AddSyncIdIndexes")]
    public partial class AddSyncIdIndexes : Migration
    {
        /// <summary>
        /// Entity Framework Core calls Up when this migration is applied, for example by the
        /// database update command or Database.Migrate. Each CreateIndex call only queues an
        /// operation on migrationBuilder, and the provider turns the queued list into SQL that runs
        /// in the order written. If a statement fails, the migration is not recorded as applied, so
        /// the next update tries it again. Where the provider cannot roll back indexes already
        /// built, that retry meets names that already exist.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With one column name and no unique argument, CreateIndex builds a single-column
            // index with unique left at its default of false. Several WebhookLogs rows may
            // therefore share a SyncId value, and this index never rejects an insert.
            migrationBuilder.CreateIndex(
                name: "IX_WebhookLogs_SyncId",
                table: "WebhookLogs",
                column: "SyncId");

            // The statement needs the Vendors table to already have a SyncId column. If the column
            // is missing, the provider reports an error and the migration stops here instead of
            // skipping the table.
            migrationBuilder.CreateIndex(
                name: "IX_Vendors_SyncId",
                table: "Vendors",
                column: "SyncId");

            // Names follow the IX_<table>_<column> pattern that Entity Framework Core uses for
            // indexes it names by convention. A model that declares an index on SyncId without an
            // explicit name therefore maps to this same index, and a later migration sees no
            // rename.
            migrationBuilder.CreateIndex(
                name: "IX_VendorBundleTemplates_SyncId",
                table: "VendorBundleTemplates",
                column: "SyncId");

            // No schema argument is passed, so the index is created on TransferWaypoints in the
            // default schema that the provider uses for this connection.
            migrationBuilder.CreateIndex(
                name: "IX_TransferWaypoints_SyncId",
                table: "TransferWaypoints",
                column: "SyncId");

            // Every insert, every delete and every change of SyncId on TransferTemplateWaypoints
            // now also writes to this index. This trades some write time and storage for faster
            // reads by SyncId.
            migrationBuilder.CreateIndex(
                name: "IX_TransferTemplateWaypoints_SyncId",
                table: "TransferTemplateWaypoints",
                column: "SyncId");

            // Without a filter argument, the index covers every row of TransferTemplates whatever
            // its SyncId holds, not a subset selected by a condition.
            migrationBuilder.CreateIndex(
                name: "IX_TransferTemplates_SyncId",
                table: "TransferTemplates",
                column: "SyncId");

            // Building the index reads all existing TransferApprovals rows, so the time this step
            // takes grows with the number of rows stored when the migration runs.
            migrationBuilder.CreateIndex(
                name: "IX_TransferApprovals_SyncId",
                table: "TransferApprovals",
                column: "SyncId");

            // Worked example: without an index, finding the TemplateBuilders rows that carry one
            // SyncId value means reading every row, say all 50,000. With this index, the database
            // follows the sorted index entries straight to the matching rows.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilders_SyncId",
                table: "TemplateBuilders",
                column: "SyncId");

            // The order of these CreateIndex calls does not affect the result, since no index
            // depends on another. A new table can be added anywhere in the list as long as Down
            // gets a matching DropIndex.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderPropertyOptions_SyncId",
                table: "TemplateBuilderPropertyOptions",
                column: "SyncId");

            // At 49 characters this is the longest index name in the list. Index names are
            // identifiers, so any added name must also fit the identifier length limit of the
            // database in use.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderPropertyOptionCategories_SyncId",
                table: "TemplateBuilderPropertyOptionCategories",
                column: "SyncId");

            // An index on TemplateBuilderProperties serves only queries against that table. Each
            // neighbouring TemplateBuilder table needs its own entry, which is why the list has
            // one call per table.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderProperties_SyncId",
                table: "TemplateBuilderProperties",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderGlobalCategories_SyncId",
                table: "TemplateBuilderGlobalCategories",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplates_SyncId",
                table: "TaskTemplates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplateLaborRates_SyncId",
                table: "TaskTemplateLaborRates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplateItems_SyncId",
                table: "TaskTemplateItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SystemSettings_SyncId",
                table: "SystemSettings",
                column: "SyncId");

            // SyncDeletionLogs gets the same plain, non-unique SyncId index as the other tables,
            // so more than one row there may hold the same SyncId value.
            migrationBuilder.CreateIndex(
                name: "IX_SyncDeletionLogs_SyncId",
                table: "SyncDeletionLogs",
                column: "SyncId");

            // No descending flag is passed, so the StockAlerts index keeps its entries in the
            // default ascending order of SyncId.
            migrationBuilder.CreateIndex(
                name: "IX_StockAlerts_SyncId",
                table: "StockAlerts",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderUpdates_SyncId",
                table: "SalesOrderUpdates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderTransfers_SyncId",
                table: "SalesOrderTransfers",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderSourceLocations_SyncId",
                table: "SalesOrderSourceLocations",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderShipments_SyncId",
                table: "SalesOrderShipments",
                column: "SyncId");

            // SalesOrders and SalesOrderItems, just below, are indexed separately. A query that
            // joins them on other keys gains nothing from these indexes unless it also filters on
            // SyncId.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_SyncId",
                table: "SalesOrders",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_SyncId",
                table: "SalesOrderItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ReferenceTables_SyncId",
                table: "ReferenceTables",
                column: "SyncId");

            // The same SyncId value may appear in several tables. Each index is per table, so a
            // match in ReceivingSessions says nothing about rows elsewhere.
            migrationBuilder.CreateIndex(
                name: "IX_ReceivingSessions_SyncId",
                table: "ReceivingSessions",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ReceivedItems_SyncId",
                table: "ReceivedItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderShipments_SyncId",
                table: "PurchaseOrderShipments",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_SyncId",
                table: "PurchaseOrders",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_SyncId",
                table: "PurchaseOrderItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyCalculations_SyncId",
                table: "PropertyCalculations",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_PresetProperties_SyncId",
                table: "PresetProperties",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_SyncId",
                table: "Payments",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationSettings_SyncId",
                table: "OrganizationSettings",
                column: "SyncId");

            // Creation fails if an index named IX_Organizations_SyncId already exists, for example
            // one made by hand. The migration then stops rather than reusing that index.
            migrationBuilder.CreateIndex(
                name: "IX_Organizations_SyncId",
                table: "Organizations",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationJobTypes_SyncId",
                table: "OrganizationJobTypes",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Notifications_SyncId",
                table: "Notifications",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_NotificationDismissals_SyncId",
                table: "NotificationDismissals",
                column: "SyncId");

            // CreateIndex does not inspect or clean the data. Existing duplicate or empty SyncId
            // values in LocationTypes are indexed as they stand.
            migrationBuilder.CreateIndex(
                name: "IX_LocationTypes_SyncId",
                table: "LocationTypes",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferLogs_SyncId",
                table: "LocationTransferLogs",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_SyncId",
                table: "LocationTransferItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Locations_SyncId",
                table: "Locations",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_LaborRates_SyncId",
                table: "LaborRates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_LaborItems_SyncId",
                table: "LaborItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Kits_SyncId",
                table: "Kits",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_KitItems_SyncId",
                table: "KitItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobUpdates_SyncId",
                table: "JobUpdates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobStatusDefinitions_SyncId",
                table: "JobStatusDefinitions",
                column: "SyncId");

            // The index covers only the SyncId column. A query on Jobs that filters on SyncId
            // together with another column can use it to narrow the rows, but must still test the
            // other condition on each match.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_SyncId",
                table: "Jobs",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobItems_SyncId",
                table: "JobItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspectionSnapshots_SyncId",
                table: "JobEstimatePreInspectionSnapshots",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspections_SyncId",
                table: "JobEstimatePreInspections",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspectionItems_SyncId",
                table: "JobEstimatePreInspectionItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptions_SyncId",
                table: "JobEstimateOptions",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionMaterials_SyncId",
                table: "JobEstimateOptionMaterials",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionLabors_SyncId",
                table: "JobEstimateOptionLabors",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionCharges_SyncId",
                table: "JobEstimateOptionCharges",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateSimilarities_SyncId",
                table: "ItemTemplateSimilarities",
                column: "SyncId");

            // The index holds only SyncId and a locator for each row. A query that finds
            // ItemTemplates rows by SyncId and then reads other columns still fetches each
            // matching row from the table.
            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplates_SyncId",
                table: "ItemTemplates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateProperties_SyncId",
                table: "ItemTemplateProperties",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateBarcodes_SyncId",
                table: "ItemTemplateBarcodes",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemStockThresholds_SyncId",
                table: "ItemStockThresholds",
                column: "SyncId");

            // Because the index is non-unique, a lookup by one SyncId on Items can return several
            // rows. The index itself gives no guarantee of a single match.
            migrationBuilder.CreateIndex(
                name: "IX_Items_SyncId",
                table: "Items",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemProperties_SyncId",
                table: "ItemProperties",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemChangeLogs_SyncId",
                table: "ItemChangeLogs",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemCategories_SyncId",
                table: "ItemCategories",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ItemBarcodes_SyncId",
                table: "ItemBarcodes",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_SyncId",
                table: "Invoices",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_SyncId",
                table: "InvoicePayments",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceNotes_SyncId",
                table: "InvoiceNotes",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLineItems_SyncId",
                table: "InvoiceLineItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ImportTemplates_SyncId",
                table: "ImportTemplates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_ImportJobs_SyncId",
                table: "ImportJobs",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_HeaderSynonyms_SyncId",
                table: "HeaderSynonyms",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_GlobalVariables_SyncId",
                table: "GlobalVariables",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplateSections_SyncId",
                table: "EstimatePreInspectionTemplateSections",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplates_SyncId",
                table: "EstimatePreInspectionTemplates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplateItems_SyncId",
                table: "EstimatePreInspectionTemplateItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomRoles_SyncId",
                table: "CustomRoles",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_SyncId",
                table: "Customers",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerAddresses_SyncId",
                table: "CustomerAddresses",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomCharges_SyncId",
                table: "CustomCharges",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CategoryProperties_SyncId",
                table: "CategoryProperties",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CalculationPropertyReferences_SyncId",
                table: "CalculationPropertyReferences",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_CalculationDependencies_SyncId",
                table: "CalculationDependencies",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplates_SyncId",
                table: "BundleTemplates",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_SyncId",
                table: "BundleTemplateItems",
                column: "SyncId");

            migrationBuilder.CreateIndex(
                name: "IX_Bundles_SyncId",
                table: "Bundles",
                column: "SyncId");

            // AspNetUsers is the ASP.NET Core Identity user table, whose standard columns do not
            // include SyncId. This index relies on that table having been extended with the
            // column, and it sits beside Identity's own indexes without changing them.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUsers_SyncId",
                table: "AspNetUsers",
                column: "SyncId");

            // The table name is passed verbatim and, unlike most names here, is singular. It must
            // match the table's actual name exactly, or the statement fails on an unknown table.
            migrationBuilder.CreateIndex(
                name: "IX_ActionHistory_SyncId",
                table: "ActionHistory",
                column: "SyncId");
        }

        /// <summary>
        /// Down runs when the database is rolled back to a migration earlier than this one. It
        /// removes only the ninety indexes and leaves the SyncId columns and all row data as they
        /// were. Entity Framework Core then deletes this migration's row from the history table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DropIndex takes the table as well as the name because some providers identify an
            // index only within its table, as in the DROP INDEX name ON table form. Both strings
            // must equal those in the matching CreateIndex.
            migrationBuilder.DropIndex(
                name: "IX_WebhookLogs_SyncId",
                table: "WebhookLogs");

            // If IX_Vendors_SyncId is absent, for instance removed by hand, this drop fails and
            // the rollback stops here. The indexes later in the list are then still present.
            migrationBuilder.DropIndex(
                name: "IX_Vendors_SyncId",
                table: "Vendors");

            // The drops run in the same order as the creates in Up, not in reverse. That is
            // harmless because no index refers to another, so any order gives the same end state.
            migrationBuilder.DropIndex(
                name: "IX_VendorBundleTemplates_SyncId",
                table: "VendorBundleTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TransferWaypoints_SyncId",
                table: "TransferWaypoints");

            migrationBuilder.DropIndex(
                name: "IX_TransferTemplateWaypoints_SyncId",
                table: "TransferTemplateWaypoints");

            migrationBuilder.DropIndex(
                name: "IX_TransferTemplates_SyncId",
                table: "TransferTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TransferApprovals_SyncId",
                table: "TransferApprovals");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilders_SyncId",
                table: "TemplateBuilders");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderPropertyOptions_SyncId",
                table: "TemplateBuilderPropertyOptions");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderPropertyOptionCategories_SyncId",
                table: "TemplateBuilderPropertyOptionCategories");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderProperties_SyncId",
                table: "TemplateBuilderProperties");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderGlobalCategories_SyncId",
                table: "TemplateBuilderGlobalCategories");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplates_SyncId",
                table: "TaskTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplateLaborRates_SyncId",
                table: "TaskTemplateLaborRates");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplateItems_SyncId",
                table: "TaskTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_SystemSettings_SyncId",
                table: "SystemSettings");

            // Removing an index changes no rows. Queries on SyncDeletionLogs by SyncId return the
            // same results after the drop, only without this index to speed them up.
            migrationBuilder.DropIndex(
                name: "IX_SyncDeletionLogs_SyncId",
                table: "SyncDeletionLogs");

            migrationBuilder.DropIndex(
                name: "IX_StockAlerts_SyncId",
                table: "StockAlerts");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderUpdates_SyncId",
                table: "SalesOrderUpdates");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderTransfers_SyncId",
                table: "SalesOrderTransfers");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderSourceLocations_SyncId",
                table: "SalesOrderSourceLocations");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderShipments_SyncId",
                table: "SalesOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrders_SyncId",
                table: "SalesOrders");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderItems_SyncId",
                table: "SalesOrderItems");

            migrationBuilder.DropIndex(
                name: "IX_ReferenceTables_SyncId",
                table: "ReferenceTables");

            migrationBuilder.DropIndex(
                name: "IX_ReceivingSessions_SyncId",
                table: "ReceivingSessions");

            migrationBuilder.DropIndex(
                name: "IX_ReceivedItems_SyncId",
                table: "ReceivedItems");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrderShipments_SyncId",
                table: "PurchaseOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrders_SyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrderItems_SyncId",
                table: "PurchaseOrderItems");

            migrationBuilder.DropIndex(
                name: "IX_PropertyCalculations_SyncId",
                table: "PropertyCalculations");

            migrationBuilder.DropIndex(
                name: "IX_PresetProperties_SyncId",
                table: "PresetProperties");

            // Renaming an index means changing the name here and in the matching CreateIndex
            // together. Otherwise Down looks for a name that Up never created and fails.
            migrationBuilder.DropIndex(
                name: "IX_Payments_SyncId",
                table: "Payments");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationSettings_SyncId",
                table: "OrganizationSettings");

            migrationBuilder.DropIndex(
                name: "IX_Organizations_SyncId",
                table: "Organizations");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationJobTypes_SyncId",
                table: "OrganizationJobTypes");

            migrationBuilder.DropIndex(
                name: "IX_Notifications_SyncId",
                table: "Notifications");

            migrationBuilder.DropIndex(
                name: "IX_NotificationDismissals_SyncId",
                table: "NotificationDismissals");

            migrationBuilder.DropIndex(
                name: "IX_LocationTypes_SyncId",
                table: "LocationTypes");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferLogs_SyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_SyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropIndex(
                name: "IX_Locations_SyncId",
                table: "Locations");

            migrationBuilder.DropIndex(
                name: "IX_LaborRates_SyncId",
                table: "LaborRates");

            migrationBuilder.DropIndex(
                name: "IX_LaborItems_SyncId",
                table: "LaborItems");

            migrationBuilder.DropIndex(
                name: "IX_Kits_SyncId",
                table: "Kits");

            migrationBuilder.DropIndex(
                name: "IX_KitItems_SyncId",
                table: "KitItems");

            migrationBuilder.DropIndex(
                name: "IX_JobUpdates_SyncId",
                table: "JobUpdates");

            migrationBuilder.DropIndex(
                name: "IX_JobStatusDefinitions_SyncId",
                table: "JobStatusDefinitions");

            // Up makes ninety CreateIndex calls and Down ninety DropIndex calls, one per table.
            // After Down, the tables have no SyncId index left from this migration.
            migrationBuilder.DropIndex(
                name: "IX_Jobs_SyncId",
                table: "Jobs");

            migrationBuilder.DropIndex(
                name: "IX_JobItems_SyncId",
                table: "JobItems");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspectionSnapshots_SyncId",
                table: "JobEstimatePreInspectionSnapshots");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspections_SyncId",
                table: "JobEstimatePreInspections");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspectionItems_SyncId",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptions_SyncId",
                table: "JobEstimateOptions");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionMaterials_SyncId",
                table: "JobEstimateOptionMaterials");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionLabors_SyncId",
                table: "JobEstimateOptionLabors");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionCharges_SyncId",
                table: "JobEstimateOptionCharges");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateSimilarities_SyncId",
                table: "ItemTemplateSimilarities");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplates_SyncId",
                table: "ItemTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateProperties_SyncId",
                table: "ItemTemplateProperties");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateBarcodes_SyncId",
                table: "ItemTemplateBarcodes");

            migrationBuilder.DropIndex(
                name: "IX_ItemStockThresholds_SyncId",
                table: "ItemStockThresholds");

            // If Up is applied again after Down, this index is rebuilt from scratch, reading every
            // row of Items once more.
            migrationBuilder.DropIndex(
                name: "IX_Items_SyncId",
                table: "Items");

            migrationBuilder.DropIndex(
                name: "IX_ItemProperties_SyncId",
                table: "ItemProperties");

            migrationBuilder.DropIndex(
                name: "IX_ItemChangeLogs_SyncId",
                table: "ItemChangeLogs");

            migrationBuilder.DropIndex(
                name: "IX_ItemCategories_SyncId",
                table: "ItemCategories");

            migrationBuilder.DropIndex(
                name: "IX_ItemBarcodes_SyncId",
                table: "ItemBarcodes");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_SyncId",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_InvoicePayments_SyncId",
                table: "InvoicePayments");

            migrationBuilder.DropIndex(
                name: "IX_InvoiceNotes_SyncId",
                table: "InvoiceNotes");

            migrationBuilder.DropIndex(
                name: "IX_InvoiceLineItems_SyncId",
                table: "InvoiceLineItems");

            migrationBuilder.DropIndex(
                name: "IX_ImportTemplates_SyncId",
                table: "ImportTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ImportJobs_SyncId",
                table: "ImportJobs");

            migrationBuilder.DropIndex(
                name: "IX_HeaderSynonyms_SyncId",
                table: "HeaderSynonyms");

            migrationBuilder.DropIndex(
                name: "IX_GlobalVariables_SyncId",
                table: "GlobalVariables");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplateSections_SyncId",
                table: "EstimatePreInspectionTemplateSections");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplates_SyncId",
                table: "EstimatePreInspectionTemplates");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplateItems_SyncId",
                table: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_CustomRoles_SyncId",
                table: "CustomRoles");

            migrationBuilder.DropIndex(
                name: "IX_Customers_SyncId",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_CustomerAddresses_SyncId",
                table: "CustomerAddresses");

            migrationBuilder.DropIndex(
                name: "IX_CustomCharges_SyncId",
                table: "CustomCharges");

            migrationBuilder.DropIndex(
                name: "IX_CategoryProperties_SyncId",
                table: "CategoryProperties");

            migrationBuilder.DropIndex(
                name: "IX_CalculationPropertyReferences_SyncId",
                table: "CalculationPropertyReferences");

            migrationBuilder.DropIndex(
                name: "IX_CalculationDependencies_SyncId",
                table: "CalculationDependencies");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplates_SyncId",
                table: "BundleTemplates");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_SyncId",
                table: "BundleTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_Bundles_SyncId",
                table: "Bundles");

            // Only the SyncId index is dropped from AspNetUsers. The Identity indexes on that
            // table are not named here and stay in place.
            migrationBuilder.DropIndex(
                name: "IX_AspNetUsers_SyncId",
                table: "AspNetUsers");

            // This is the last drop. Once it completes, all ninety indexes from Up are gone, and
            // running Up again recreates them under the same names.
            migrationBuilder.DropIndex(
                name: "IX_ActionHistory_SyncId",
                table: "ActionHistory");
        }
    }
}
