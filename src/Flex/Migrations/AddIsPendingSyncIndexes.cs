/*
 * Builds, and on rollback removes, a filtered index on the IsPendingSync flag of each synced
 * table, so rows waiting to be sent can be found without reading whole tables. Up issues 92
 * CreateIndex calls, and each index keeps only rows where the flag is true. Tables indexed with
 * OrganizationId get the composite key (IsPendingSync, OrganizationId); the others key on the flag
 * alone. Down issues 92 DropIndex calls with the same names and tables, in the same order. The
 * filter uses double-quoted identifiers, which PostgreSQL matches case-sensitively. Nullable
 * reference warnings are turned off for this file.
 */
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260607002648_AddIsPendingSyncIndexes")]
    public partial class AddIsPendingSyncIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IsPendingSync outbox-drain partial indexes for every synced entity
            // set: partial WHERE "IsPendingSync", default non-unique, so the drain
            // query is O(pending) regardless of deployment size.
            migrationBuilder.CreateIndex(
                name: "IX_WebhookLogs_Pending",
                table: "WebhookLogs",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Same composite shape as the WebhookLogs index. The filter admits only rows whose
            // flag is true, so the leading key column holds one value for every entry and the
            // entries are in effect sorted by OrganizationId. A drain that also filters on one
            // organization therefore reads only that organization's pending rows.
            migrationBuilder.CreateIndex(
                name: "IX_Vendors_Pending",
                table: "Vendors",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Each name follows IX_<table>_Pending. PostgreSQL needs index names to be unique
            // within a schema, so carrying the table name keeps the 92 names apart. Down finds
            // each index by this exact string, so a rename here must be matched there.
            migrationBuilder.CreateIndex(
                name: "IX_VendorBundleTemplates_Pending",
                table: "VendorBundleTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // First of the single-column variants. The key is the flag alone, so every entry has
            // the same key value and the index acts purely as a list of pending rows. A query that
            // also narrows this table by organization reads all pending rows from the index and
            // discards the others afterwards.
            migrationBuilder.CreateIndex(
                name: "IX_TransferWaypoints_Pending",
                table: "TransferWaypoints",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // The filter string goes verbatim into the WHERE clause of the generated CREATE INDEX.
            // EF Core does not check or translate it, so a misspelled or renamed column shows up
            // only as a database error when the migration runs.
            migrationBuilder.CreateIndex(
                name: "IX_TransferTemplateWaypoints_Pending",
                table: "TransferTemplateWaypoints",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // On PostgreSQL the planner uses a partial index only when it can prove that the
            // query's WHERE clause implies the index predicate. The drain query therefore has to
            // test the flag as a literal true, as in WHERE "IsPendingSync". A comparison with a
            // bound parameter in a generic plan cannot be proven and falls back to another plan.
            migrationBuilder.CreateIndex(
                name: "IX_TransferTemplates_Pending",
                table: "TransferTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Membership follows the flag. Setting IsPendingSync to true adds the row to the
            // index, and setting it back to false removes it, so the index size tracks the
            // backlog. Example: 400,000 TransferApprovals rows with 25 pending give an index of 25
            // entries, and the drain reads those 25 instead of scanning 400,000.
            migrationBuilder.CreateIndex(
                name: "IX_TransferApprovals_Pending",
                table: "TransferApprovals",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Without CONCURRENTLY, each CREATE INDEX on PostgreSQL blocks inserts, updates and
            // deletes on its table until the build ends. The build reads the full table to find
            // the true rows, so this step takes longer as the table grows, even when nothing is
            // pending.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilders_Pending",
                table: "TemplateBuilders",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Rows whose flag is false, or NULL if the column allows it, fail the predicate and
            // never appear here. Only a true value puts a row into this index.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderPropertyOptions_Pending",
                table: "TemplateBuilderPropertyOptions",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // EF Core runs each migration in a transaction by default, and PostgreSQL DDL is
            // transactional. If one CreateIndex fails, for instance because a table lacks the
            // named column, the indexes built earlier in this Up are rolled back with it. The
            // migration is then not recorded as applied.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderPropertyOptionCategories_Pending",
                table: "TemplateBuilderPropertyOptionCategories",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderProperties_Pending",
                table: "TemplateBuilderProperties",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Every entry here shares one key value, so pending rows read through this index come
            // back in no business order. A drain that needs a stable sequence has to sort them
            // itself.
            migrationBuilder.CreateIndex(
                name: "IX_TemplateBuilderGlobalCategories_Pending",
                table: "TemplateBuilderGlobalCategories",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Worked query for the composite key: WHERE "IsPendingSync" AND "OrganizationId" = 7
            // satisfies the predicate. The index can then seek straight to the entries keyed
            // (true, 7), skipping the pending rows of every other organization.
            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplates_Pending",
                table: "TaskTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplateLaborRates_Pending",
                table: "TaskTemplateLaborRates",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_TaskTemplateItems_Pending",
                table: "TaskTemplateItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SystemSettings_Pending",
                table: "SystemSettings",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // SyncDeletionLogs carries its own IsPendingSync column. Its pending rows are found
            // through the same kind of single-column filtered index as the other tables in this
            // list.
            migrationBuilder.CreateIndex(
                name: "IX_SyncDeletionLogs_Pending",
                table: "SyncDeletionLogs",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_StockAlerts_Pending",
                table: "StockAlerts",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderUpdates_Pending",
                table: "SalesOrderUpdates",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderTransfers_Pending",
                table: "SalesOrderTransfers",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderSourceLocations_Pending",
                table: "SalesOrderSourceLocations",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderShipments_Pending",
                table: "SalesOrderShipments",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // In this SalesOrder group only SalesOrders takes the composite key.
            // SalesOrderUpdates, SalesOrderTransfers, SalesOrderSourceLocations,
            // SalesOrderShipments and SalesOrderItems take the flag alone, so per-organization
            // narrowing through an index exists here only for SalesOrders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_Pending",
                table: "SalesOrders",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_Pending",
                table: "SalesOrderItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Many rows in one organization can be pending at the same time. A unique index on
            // (true, OrganizationId) would reject the second pending ReferenceTables row of any
            // organization.
            migrationBuilder.CreateIndex(
                name: "IX_ReferenceTables_Pending",
                table: "ReferenceTables",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ReceivingSessions_Pending",
                table: "ReceivingSessions",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ReceivedItems_Pending",
                table: "ReceivedItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderShipments_Pending",
                table: "PurchaseOrderShipments",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_Pending",
                table: "PurchaseOrders",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // The PurchaseOrder group mirrors the SalesOrder one. PurchaseOrders is composite,
            // while PurchaseOrderShipments and PurchaseOrderItems index the flag alone.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_Pending",
                table: "PurchaseOrderItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyCalculations_Pending",
                table: "PropertyCalculations",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_PresetProperties_Pending",
                table: "PresetProperties",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_Payments_Pending",
                table: "Payments",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationSettings_Pending",
                table: "OrganizationSettings",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Organizations gets no OrganizationId key column. A drain over this table reads every
            // pending organization row from the single-column index.
            migrationBuilder.CreateIndex(
                name: "IX_Organizations_Pending",
                table: "Organizations",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationJobTypes_Pending",
                table: "OrganizationJobTypes",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_Notifications_Pending",
                table: "Notifications",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_NotificationDismissals_Pending",
                table: "NotificationDismissals",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_LocationTypes_Pending",
                table: "LocationTypes",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferLogs_Pending",
                table: "LocationTransferLogs",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_Pending",
                table: "LocationTransferItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Writes to rows whose flag stays false add nothing to this index. The upkeep cost
            // falls only on rows that become pending or stay pending while their key columns
            // change.
            migrationBuilder.CreateIndex(
                name: "IX_Locations_Pending",
                table: "Locations",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_LaborRates_Pending",
                table: "LaborRates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_LaborItems_Pending",
                table: "LaborItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_Kits_Pending",
                table: "Kits",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // The index is only as small as the pending count. Rows that are flagged and never
            // cleared stay as entries, so a stalled drain lets this index grow with its backlog.
            migrationBuilder.CreateIndex(
                name: "IX_KitItems_Pending",
                table: "KitItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobUpdates_Pending",
                table: "JobUpdates",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobStatusDefinitions_Pending",
                table: "JobStatusDefinitions",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Scanning this index without an organization filter returns pending Jobs grouped by
            // ascending OrganizationId, because every entry shares the leading true value. A drain
            // can take one organization after another in a single pass.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_Pending",
                table: "Jobs",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobItems_Pending",
                table: "JobItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspectionSnapshots_Pending",
                table: "JobEstimatePreInspectionSnapshots",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspections_Pending",
                table: "JobEstimatePreInspections",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimatePreInspectionItems_Pending",
                table: "JobEstimatePreInspectionItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptions_Pending",
                table: "JobEstimateOptions",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Once a database records this migration's id in its history table, later edits to Up
            // have no effect on that database. A table added to the synced set later needs its
            // index in a new migration.
            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionMaterials_Pending",
                table: "JobEstimateOptionMaterials",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionLabors_Pending",
                table: "JobEstimateOptionLabors",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_JobEstimateOptionCharges_Pending",
                table: "JobEstimateOptionCharges",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateSimilarities_Pending",
                table: "ItemTemplateSimilarities",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplates_Pending",
                table: "ItemTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateProperties_Pending",
                table: "ItemTemplateProperties",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateCategoryAssignments_Pending",
                table: "ItemTemplateCategoryAssignments",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplateBarcodes_Pending",
                table: "ItemTemplateBarcodes",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemStockThresholds_Pending",
                table: "ItemStockThresholds",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // The index holds no false rows. Queries for rows that are not pending, such as WHERE
            // NOT "IsPendingSync", cannot use it and rely on other indexes or a scan of Items.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Pending",
                table: "Items",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemProperties_Pending",
                table: "ItemProperties",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // On PostgreSQL, clearing the flag leaves a dead entry behind until vacuum removes it.
            // After a large drain, this index can stay bigger than the current backlog for a
            // while.
            migrationBuilder.CreateIndex(
                name: "IX_ItemChangeLogs_Pending",
                table: "ItemChangeLogs",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemCategoryAssignments_Pending",
                table: "ItemCategoryAssignments",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemCategories_Pending",
                table: "ItemCategories",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ItemBarcodes_Pending",
                table: "ItemBarcodes",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_Pending",
                table: "Invoices",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // column: and columns: are two overloads of the same call. Both emit a CREATE INDEX;
            // column: passes one key, and columns: passes an ordered array whose first element
            // leads the key.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_Pending",
                table: "InvoicePayments",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceNotes_Pending",
                table: "InvoiceNotes",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLineItems_Pending",
                table: "InvoiceLineItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ImportTemplates_Pending",
                table: "ImportTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_ImportJobs_Pending",
                table: "ImportJobs",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_HeaderSynonyms_Pending",
                table: "HeaderSynonyms",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_GlobalVariables_Pending",
                table: "GlobalVariables",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplateSections_Pending",
                table: "EstimatePreInspectionTemplateSections",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // EstimatePreInspectionTemplates takes the composite key, while its Sections and Items
            // tables around it take the flag alone, following the same split as the order and
            // invoice groups.
            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplates_Pending",
                table: "EstimatePreInspectionTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_EstimatePreInspectionTemplateItems_Pending",
                table: "EstimatePreInspectionTemplateItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CustomRoles_Pending",
                table: "CustomRoles",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Because the predicate is the flag itself, a query that tests only OrganizationId and
            // not IsPendingSync does not imply it. Such a query cannot use this index, even though
            // OrganizationId is one of its keys.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_Pending",
                table: "Customers",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerAddresses_Pending",
                table: "CustomerAddresses",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CustomCharges_Pending",
                table: "CustomCharges",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CategoryProperties_Pending",
                table: "CategoryProperties",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CalculationPropertyReferences_Pending",
                table: "CalculationPropertyReferences",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_CalculationDependencies_Pending",
                table: "CalculationDependencies",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplates_Pending",
                table: "BundleTemplates",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_Pending",
                table: "BundleTemplateItems",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");

            // Bundles and BundleTemplates are composite, while BundleTemplateItems is
            // single-column, so only the first two can be narrowed to one organization through
            // their pending index.
            migrationBuilder.CreateIndex(
                name: "IX_Bundles_Pending",
                table: "Bundles",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // AspNetUsers is the users table name used by ASP.NET Core Identity. The composite key
            // requires that table to carry both IsPendingSync and OrganizationId; if it does not,
            // this step fails and the whole migration rolls back.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUsers_Pending",
                table: "AspNetUsers",
                columns: new[] { "IsPendingSync", "OrganizationId" },
                filter: "\"IsPendingSync\"");

            // Last index created; Down starts again from WebhookLogs and follows the order used
            // here.
            migrationBuilder.CreateIndex(
                name: "IX_ActionHistory_Pending",
                table: "ActionHistory",
                column: "IsPendingSync",
                filter: "\"IsPendingSync\"");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up one index at a time, in the same order; the indexes do not depend on
            // each other, so any order works. Only the indexes are removed; the IsPendingSync and
            // OrganizationId columns and all row data stay in place.
            migrationBuilder.DropIndex(
                name: "IX_WebhookLogs_Pending",
                table: "WebhookLogs");

            // DropIndex finds the index by this name, which must equal the one Up gave it. No
            // column list is needed, so composite and single-column indexes are dropped the same
            // way.
            migrationBuilder.DropIndex(
                name: "IX_Vendors_Pending",
                table: "Vendors");

            migrationBuilder.DropIndex(
                name: "IX_VendorBundleTemplates_Pending",
                table: "VendorBundleTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TransferWaypoints_Pending",
                table: "TransferWaypoints");

            migrationBuilder.DropIndex(
                name: "IX_TransferTemplateWaypoints_Pending",
                table: "TransferTemplateWaypoints");

            migrationBuilder.DropIndex(
                name: "IX_TransferTemplates_Pending",
                table: "TransferTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TransferApprovals_Pending",
                table: "TransferApprovals");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilders_Pending",
                table: "TemplateBuilders");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderPropertyOptions_Pending",
                table: "TemplateBuilderPropertyOptions");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderPropertyOptionCategories_Pending",
                table: "TemplateBuilderPropertyOptionCategories");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderProperties_Pending",
                table: "TemplateBuilderProperties");

            migrationBuilder.DropIndex(
                name: "IX_TemplateBuilderGlobalCategories_Pending",
                table: "TemplateBuilderGlobalCategories");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplates_Pending",
                table: "TaskTemplates");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplateLaborRates_Pending",
                table: "TaskTemplateLaborRates");

            migrationBuilder.DropIndex(
                name: "IX_TaskTemplateItems_Pending",
                table: "TaskTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_SystemSettings_Pending",
                table: "SystemSettings");

            // Dropping this index leaves SyncDeletionLogs rows and their flags untouched. Pending
            // log rows are still found, only without the index.
            migrationBuilder.DropIndex(
                name: "IX_SyncDeletionLogs_Pending",
                table: "SyncDeletionLogs");

            migrationBuilder.DropIndex(
                name: "IX_StockAlerts_Pending",
                table: "StockAlerts");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderUpdates_Pending",
                table: "SalesOrderUpdates");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderTransfers_Pending",
                table: "SalesOrderTransfers");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderSourceLocations_Pending",
                table: "SalesOrderSourceLocations");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderShipments_Pending",
                table: "SalesOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrders_Pending",
                table: "SalesOrders");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderItems_Pending",
                table: "SalesOrderItems");

            // After the drop, the drain query returns the same rows, only more slowly. With
            // 400,000 rows and 25 pending, it reads the whole table again instead of 25 index
            // entries.
            migrationBuilder.DropIndex(
                name: "IX_ReferenceTables_Pending",
                table: "ReferenceTables");

            migrationBuilder.DropIndex(
                name: "IX_ReceivingSessions_Pending",
                table: "ReceivingSessions");

            migrationBuilder.DropIndex(
                name: "IX_ReceivedItems_Pending",
                table: "ReceivedItems");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrderShipments_Pending",
                table: "PurchaseOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrders_Pending",
                table: "PurchaseOrders");

            migrationBuilder.DropIndex(
                name: "IX_PurchaseOrderItems_Pending",
                table: "PurchaseOrderItems");

            migrationBuilder.DropIndex(
                name: "IX_PropertyCalculations_Pending",
                table: "PropertyCalculations");

            migrationBuilder.DropIndex(
                name: "IX_PresetProperties_Pending",
                table: "PresetProperties");

            migrationBuilder.DropIndex(
                name: "IX_Payments_Pending",
                table: "Payments");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationSettings_Pending",
                table: "OrganizationSettings");

            // On PostgreSQL, a DROP INDEX without CONCURRENTLY takes an exclusive lock on its
            // table. Reads and writes of that table wait while the drop runs.
            migrationBuilder.DropIndex(
                name: "IX_Organizations_Pending",
                table: "Organizations");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationJobTypes_Pending",
                table: "OrganizationJobTypes");

            migrationBuilder.DropIndex(
                name: "IX_Notifications_Pending",
                table: "Notifications");

            migrationBuilder.DropIndex(
                name: "IX_NotificationDismissals_Pending",
                table: "NotificationDismissals");

            migrationBuilder.DropIndex(
                name: "IX_LocationTypes_Pending",
                table: "LocationTypes");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferLogs_Pending",
                table: "LocationTransferLogs");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_Pending",
                table: "LocationTransferItems");

            migrationBuilder.DropIndex(
                name: "IX_Locations_Pending",
                table: "Locations");

            migrationBuilder.DropIndex(
                name: "IX_LaborRates_Pending",
                table: "LaborRates");

            migrationBuilder.DropIndex(
                name: "IX_LaborItems_Pending",
                table: "LaborItems");

            migrationBuilder.DropIndex(
                name: "IX_Kits_Pending",
                table: "Kits");

            migrationBuilder.DropIndex(
                name: "IX_KitItems_Pending",
                table: "KitItems");

            migrationBuilder.DropIndex(
                name: "IX_JobUpdates_Pending",
                table: "JobUpdates");

            migrationBuilder.DropIndex(
                name: "IX_JobStatusDefinitions_Pending",
                table: "JobStatusDefinitions");

            migrationBuilder.DropIndex(
                name: "IX_Jobs_Pending",
                table: "Jobs");

            migrationBuilder.DropIndex(
                name: "IX_JobItems_Pending",
                table: "JobItems");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspectionSnapshots_Pending",
                table: "JobEstimatePreInspectionSnapshots");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspections_Pending",
                table: "JobEstimatePreInspections");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimatePreInspectionItems_Pending",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptions_Pending",
                table: "JobEstimateOptions");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionMaterials_Pending",
                table: "JobEstimateOptionMaterials");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionLabors_Pending",
                table: "JobEstimateOptionLabors");

            migrationBuilder.DropIndex(
                name: "IX_JobEstimateOptionCharges_Pending",
                table: "JobEstimateOptionCharges");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateSimilarities_Pending",
                table: "ItemTemplateSimilarities");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplates_Pending",
                table: "ItemTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateProperties_Pending",
                table: "ItemTemplateProperties");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateCategoryAssignments_Pending",
                table: "ItemTemplateCategoryAssignments");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplateBarcodes_Pending",
                table: "ItemTemplateBarcodes");

            migrationBuilder.DropIndex(
                name: "IX_ItemStockThresholds_Pending",
                table: "ItemStockThresholds");

            migrationBuilder.DropIndex(
                name: "IX_Items_Pending",
                table: "Items");

            migrationBuilder.DropIndex(
                name: "IX_ItemProperties_Pending",
                table: "ItemProperties");

            migrationBuilder.DropIndex(
                name: "IX_ItemChangeLogs_Pending",
                table: "ItemChangeLogs");

            migrationBuilder.DropIndex(
                name: "IX_ItemCategoryAssignments_Pending",
                table: "ItemCategoryAssignments");

            // The drop names the index directly, so it fails if the index was already removed by
            // hand. Inside the migration transaction, that failure undoes the drops already done
            // in this Down.
            migrationBuilder.DropIndex(
                name: "IX_ItemCategories_Pending",
                table: "ItemCategories");

            migrationBuilder.DropIndex(
                name: "IX_ItemBarcodes_Pending",
                table: "ItemBarcodes");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_Pending",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_InvoicePayments_Pending",
                table: "InvoicePayments");

            migrationBuilder.DropIndex(
                name: "IX_InvoiceNotes_Pending",
                table: "InvoiceNotes");

            migrationBuilder.DropIndex(
                name: "IX_InvoiceLineItems_Pending",
                table: "InvoiceLineItems");

            migrationBuilder.DropIndex(
                name: "IX_ImportTemplates_Pending",
                table: "ImportTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ImportJobs_Pending",
                table: "ImportJobs");

            migrationBuilder.DropIndex(
                name: "IX_HeaderSynonyms_Pending",
                table: "HeaderSynonyms");

            migrationBuilder.DropIndex(
                name: "IX_GlobalVariables_Pending",
                table: "GlobalVariables");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplateSections_Pending",
                table: "EstimatePreInspectionTemplateSections");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplates_Pending",
                table: "EstimatePreInspectionTemplates");

            migrationBuilder.DropIndex(
                name: "IX_EstimatePreInspectionTemplateItems_Pending",
                table: "EstimatePreInspectionTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_CustomRoles_Pending",
                table: "CustomRoles");

            migrationBuilder.DropIndex(
                name: "IX_Customers_Pending",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_CustomerAddresses_Pending",
                table: "CustomerAddresses");

            migrationBuilder.DropIndex(
                name: "IX_CustomCharges_Pending",
                table: "CustomCharges");

            migrationBuilder.DropIndex(
                name: "IX_CategoryProperties_Pending",
                table: "CategoryProperties");

            migrationBuilder.DropIndex(
                name: "IX_CalculationPropertyReferences_Pending",
                table: "CalculationPropertyReferences");

            migrationBuilder.DropIndex(
                name: "IX_CalculationDependencies_Pending",
                table: "CalculationDependencies");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplates_Pending",
                table: "BundleTemplates");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_Pending",
                table: "BundleTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_Bundles_Pending",
                table: "Bundles");

            // AspNetUsers keeps its Identity columns and its OrganizationId column; only the
            // filtered index built in Up is removed.
            migrationBuilder.DropIndex(
                name: "IX_AspNetUsers_Pending",
                table: "AspNetUsers");

            // Last drop. Once Down completes, EF Core deletes this migration's row from the
            // history table, so a later update applies Up again and rebuilds all 92 indexes from
            // the current data.
            migrationBuilder.DropIndex(
                name: "IX_ActionHistory_Pending",
                table: "ActionHistory");
        }
    }
}
