/*
 * Removes every table of the initial schema when this EF Core migration is reverted. Down works in
 * two phases. First it drops twenty-two foreign keys that link the core tables: users,
 * organizations, locations, jobs, customers, addresses, sales orders, transfer logs and waypoints.
 * Then it drops all tables. The constraints must go first because the last group of tables is
 * dropped with a referenced table ahead of the table that references it, for example Organizations
 * before Locations. Each call only queues an operation on migrationBuilder, and EF Core runs the
 * queued operations in that order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class InitialSQLiteCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // LocationTransferLogs refers to AspNetUsers through two separate columns,
            // CompletedById and InitiatedById. Both constraints must be removed, because
            // AspNetUsers is dropped well before LocationTransferLogs.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_AspNetUsers_CompletedById",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_AspNetUsers_InitiatedById",
                table: "LocationTransferLogs");

            // SalesOrders also keeps two user references, CreatedById and UpdatedById. They are
            // removed for the same reason, since SalesOrders outlives AspNetUsers in the drop
            // order.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_AspNetUsers_CreatedById",
                table: "SalesOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_AspNetUsers_UpdatedById",
                table: "SalesOrders");

            // These next seven constraints point at Organizations from Customers, Jobs,
            // JobStatusDefinitions, Locations, LocationTransferLogs, LocationTypes and
            // SalesOrders. Every one of those tables is dropped after Organizations, so each link
            // has to go first.
            migrationBuilder.DropForeignKey(
                name: "FK_Customers_Organizations_OrganizationId",
                table: "Customers");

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

            // Locations is referenced from Jobs, from TransferWaypoints and three times from
            // LocationTransferLogs. The three are source, destination and transport vehicle, so a
            // vehicle is itself a row in Locations. All five are removed because Locations is
            // dropped before those tables.
            migrationBuilder.DropForeignKey(
                name: "FK_Jobs_Locations_JobSiteLocationId",
                table: "Jobs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_DestinationLocationId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_SourceLocationId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Locations_TransportVehicleId",
                table: "LocationTransferLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_TransferWaypoints_Locations_LocationId",
                table: "TransferWaypoints");

            // Jobs is dropped before LocationTransferLogs, so the job link on the log is removed
            // here.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_Jobs_JobId",
                table: "LocationTransferLogs");

            // Customers is dropped ahead of both CustomerAddresses and SalesOrders. Both tables
            // refer to it, so both constraints go.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerAddresses_Customers_CustomerId",
                table: "CustomerAddresses");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_Customers_CustomerId",
                table: "SalesOrders");

            // The delivery address link must go because CustomerAddresses is dropped before
            // SalesOrders.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrders_CustomerAddresses_DeliveryAddressId",
                table: "SalesOrders");

            // SalesOrders is dropped before LocationTransferLogs, which refers to it through
            // SalesOrderId.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferLogs_SalesOrders_SalesOrderId",
                table: "LocationTransferLogs");

            // This is the last constraint of the first phase. TransferWaypoints is the final table
            // dropped, after the LocationTransferLogs it refers to. Adding a new cross link among
            // the core tables without adding a matching drop here would make one of the final
            // table drops run into a live constraint.
            migrationBuilder.DropForeignKey(
                name: "FK_TransferWaypoints_LocationTransferLogs_LocationTransferLogId",
                table: "TransferWaypoints");

            // Second phase: the remaining tables have no foreign keys removed beforehand. Their
            // order alone must put a referencing table ahead of what it references. In the
            // standard Identity schema, for instance, the role claim, user claim, login, user role
            // and token tables refer to AspNetRoles or AspNetUsers, so they are dropped before
            // those two.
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
                name: "CategoryProperties");

            migrationBuilder.DropTable(
                name: "CustomCharges");

            migrationBuilder.DropTable(
                name: "CustomRoles");

            migrationBuilder.DropTable(
                name: "ImportJobs");

            migrationBuilder.DropTable(
                name: "InvoiceLineItems");

            migrationBuilder.DropTable(
                name: "InvoiceNotes");

            migrationBuilder.DropTable(
                name: "ItemCategoryAssignments");

            migrationBuilder.DropTable(
                name: "ItemChangeLogs");

            migrationBuilder.DropTable(
                name: "ItemStockThresholds");

            migrationBuilder.DropTable(
                name: "ItemTemplateSimilarities");

            migrationBuilder.DropTable(
                name: "JobItems");

            migrationBuilder.DropTable(
                name: "JobUpdates");

            migrationBuilder.DropTable(
                name: "LaborItems");

            migrationBuilder.DropTable(
                name: "LocationTransferItems");

            migrationBuilder.DropTable(
                name: "NotificationDismissals");

            migrationBuilder.DropTable(
                name: "OrganizationJobTypes");

            migrationBuilder.DropTable(
                name: "OrganizationSettings");

            migrationBuilder.DropTable(
                name: "PresetProperties");

            migrationBuilder.DropTable(
                name: "PropertyCalculations");

            migrationBuilder.DropTable(
                name: "ReferenceTables");

            migrationBuilder.DropTable(
                name: "SalesOrderShipments");

            migrationBuilder.DropTable(
                name: "SalesOrderSourceLocations");

            migrationBuilder.DropTable(
                name: "SalesOrderTransfers");

            migrationBuilder.DropTable(
                name: "StockAlerts");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            migrationBuilder.DropTable(
                name: "TaskTemplateItems");

            migrationBuilder.DropTable(
                name: "TaskTemplateLaborRates");

            migrationBuilder.DropTable(
                name: "TransferApprovals");

            migrationBuilder.DropTable(
                name: "TransferTemplateWaypoints");

            migrationBuilder.DropTable(
                name: "VendorBundleTemplates");

            // AspNetRoles can go now that the role claims and user role rows that point at it are
            // gone.
            migrationBuilder.DropTable(
                name: "AspNetRoles");

            migrationBuilder.DropTable(
                name: "ImportTemplates");

            // Invoices comes after InvoiceLineItems and InvoiceNotes, which were dropped earlier
            // in this phase.
            migrationBuilder.DropTable(
                name: "Invoices");

            migrationBuilder.DropTable(
                name: "SalesOrderItems");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "ItemProperties");

            migrationBuilder.DropTable(
                name: "ItemTemplateProperties");

            migrationBuilder.DropTable(
                name: "TaskTemplates");

            migrationBuilder.DropTable(
                name: "TransferTemplates");

            migrationBuilder.DropTable(
                name: "BundleTemplateItems");

            // Items is dropped after the assignment, change log, threshold, job item and transfer
            // item tables removed above.
            migrationBuilder.DropTable(
                name: "Items");

            migrationBuilder.DropTable(
                name: "KitItems");

            migrationBuilder.DropTable(
                name: "LaborRates");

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

            // ItemTemplates follows BundleTemplates, ItemTemplateProperties and
            // ItemTemplateSimilarities in this sequence.
            migrationBuilder.DropTable(
                name: "ItemTemplates");

            migrationBuilder.DropTable(
                name: "PurchaseOrderShipments");

            migrationBuilder.DropTable(
                name: "ItemCategories");

            migrationBuilder.DropTable(
                name: "PurchaseOrders");

            migrationBuilder.DropTable(
                name: "Vendors");

            // AspNetUsers can be dropped ahead of LocationTransferLogs and SalesOrders only
            // because their user constraints were removed in the first phase.
            migrationBuilder.DropTable(
                name: "AspNetUsers");

            // From here to the end are the core tables whose mutual constraints were dropped in
            // the first phase. Their order therefore no longer follows references: Organizations
            // precedes every table that pointed at it.
            migrationBuilder.DropTable(
                name: "Organizations");

            migrationBuilder.DropTable(
                name: "Locations");

            migrationBuilder.DropTable(
                name: "LocationTypes");

            migrationBuilder.DropTable(
                name: "Jobs");

            migrationBuilder.DropTable(
                name: "JobStatusDefinitions");

            migrationBuilder.DropTable(
                name: "Customers");

            // CustomerAddresses outlives Customers here even though it refers to it. This works
            // only because of the customer constraint dropped in the first phase.
            migrationBuilder.DropTable(
                name: "CustomerAddresses");

            migrationBuilder.DropTable(
                name: "SalesOrders");

            migrationBuilder.DropTable(
                name: "LocationTransferLogs");

            // TransferWaypoints is last. Its links to Locations and LocationTransferLogs were
            // already removed, so nothing else constrains this drop.
            migrationBuilder.DropTable(
                name: "TransferWaypoints");
        }
    }
}
