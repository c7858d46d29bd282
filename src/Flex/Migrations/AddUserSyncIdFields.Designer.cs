using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// Adds SyncId version fields for user references to enable cross-database user resolution.
    /// These fields store the stable UserSyncId instead of relying on user ID which can differ
    /// across databases.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260203220000_AddUserSyncIdFields")]
    public class AddUserSyncIdFields : Migration
    {
        /// <summary>
        /// Order matters: columns are added first, then filled from the old user ID columns, and
        /// only then are empty-string IDs cleared, because the fill step skips rows whose ID is ''
        /// and would see NULL the same way afterwards.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new SyncId column is nullable, because rows whose user ID is missing, empty or
            // unmatched in AspNetUsers get no value.
            migrationBuilder.AddColumn<Guid>(
                name: "ProcessedBySyncId",
                table: "Payments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBySyncId",
                table: "CustomRoles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "InspectedBySyncId",
                table: "JobEstimatePreInspections",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CompletedBySyncId",
                table: "JobEstimatePreInspectionItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UserSyncId",
                table: "ActionHistory",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UserSyncId",
                table: "ItemChangeLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UserSyncId",
                table: "NotificationDismissals",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UserSyncId",
                table: "Notifications",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "FailedBySyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ScannedBySyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "InitiatedBySyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CompletedBySyncId",
                table: "LocationTransferLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBySyncId",
                table: "SalesOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UpdatedBySyncId",
                table: "SalesOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBySyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "UpdatedBySyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DeletedBySyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReceivedBySyncId",
                table: "PurchaseOrders",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBySyncId",
                table: "PurchaseOrderShipments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DeletedBySyncId",
                table: "PurchaseOrderShipments",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReceivedBySyncId",
                table: "ReceivingSessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreatedBySyncId",
                table: "SalesOrderShipments",
                type: "TEXT",
                nullable: true);

            // Populate SyncId fields from existing user ID references
            migrationBuilder.Sql(@"
                UPDATE ""Payments""
                SET ""ProcessedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""Payments"".""ProcessedById""
                )
                WHERE ""ProcessedById"" IS NOT NULL AND ""ProcessedById"" != '';
            ");

            // Each fill uses a correlated subquery: if no AspNetUsers row has a matching Id, the
            // SyncId is set to NULL rather than the update failing.
            migrationBuilder.Sql(@"
                UPDATE ""CustomRoles""
                SET ""CreatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""CustomRoles"".""CreatedById""
                )
                WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""JobEstimatePreInspections""
                SET ""InspectedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""JobEstimatePreInspections"".""InspectedById""
                )
                WHERE ""InspectedById"" IS NOT NULL AND ""InspectedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""JobEstimatePreInspectionItems""
                SET ""CompletedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""JobEstimatePreInspectionItems"".""CompletedById""
                )
                WHERE ""CompletedById"" IS NOT NULL AND ""CompletedById"" != '';
            ");

            // Rows with a NULL or '' UserId are skipped and keep a NULL UserSyncId.
            migrationBuilder.Sql(@"
                UPDATE ""ActionHistory""
                SET ""UserSyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""ActionHistory"".""UserId""
                )
                WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""ItemChangeLogs""
                SET ""UserSyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""ItemChangeLogs"".""UserId""
                )
                WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""NotificationDismissals""
                SET ""UserSyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""NotificationDismissals"".""UserId""
                )
                WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
            ");

            // Notifications gets its SyncId filled here, but its UserId is not among the columns
            // cleared of empty strings below.
            migrationBuilder.Sql(@"
                UPDATE ""Notifications""
                SET ""UserSyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""Notifications"".""UserId""
                )
                WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
            ");

            // LocationTransferItems has two user references, and each is resolved independently,
            // so one row may end up with only one of the two SyncIds set.
            migrationBuilder.Sql(@"
                UPDATE ""LocationTransferItems""
                SET ""FailedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""LocationTransferItems"".""FailedById""
                )
                WHERE ""FailedById"" IS NOT NULL AND ""FailedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""LocationTransferItems""
                SET ""ScannedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""LocationTransferItems"".""ScannedById""
                )
                WHERE ""ScannedById"" IS NOT NULL AND ""ScannedById"" != '';
            ");

            // InitiatedById is both resolved here and cleared of '' later; CompletedById on the
            // same table is only resolved.
            migrationBuilder.Sql(@"
                UPDATE ""LocationTransferLogs""
                SET ""InitiatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""LocationTransferLogs"".""InitiatedById""
                )
                WHERE ""InitiatedById"" IS NOT NULL AND ""InitiatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""LocationTransferLogs""
                SET ""CompletedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""LocationTransferLogs"".""CompletedById""
                )
                WHERE ""CompletedById"" IS NOT NULL AND ""CompletedById"" != '';
            ");

            // SalesOrders and PurchaseOrders resolve several user columns each, but only
            // CreatedById on those tables is cleared of '' afterwards.
            migrationBuilder.Sql(@"
                UPDATE ""SalesOrders""
                SET ""CreatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""SalesOrders"".""CreatedById""
                )
                WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""SalesOrders""
                SET ""UpdatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""SalesOrders"".""UpdatedById""
                )
                WHERE ""UpdatedById"" IS NOT NULL AND ""UpdatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrders""
                SET ""CreatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrders"".""CreatedById""
                )
                WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrders""
                SET ""UpdatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrders"".""UpdatedById""
                )
                WHERE ""UpdatedById"" IS NOT NULL AND ""UpdatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrders""
                SET ""DeletedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrders"".""DeletedById""
                )
                WHERE ""DeletedById"" IS NOT NULL AND ""DeletedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrders""
                SET ""ReceivedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrders"".""ReceivedById""
                )
                WHERE ""ReceivedById"" IS NOT NULL AND ""ReceivedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrderShipments""
                SET ""CreatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrderShipments"".""CreatedById""
                )
                WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""PurchaseOrderShipments""
                SET ""DeletedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""PurchaseOrderShipments"".""DeletedById""
                )
                WHERE ""DeletedById"" IS NOT NULL AND ""DeletedById"" != '';
            ");

            migrationBuilder.Sql(@"
                UPDATE ""ReceivingSessions""
                SET ""ReceivedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""ReceivingSessions"".""ReceivedById""
                )
                WHERE ""ReceivedById"" IS NOT NULL AND ""ReceivedById"" != '';
            ");

            // SalesOrderShipments is the last table filled; any new SyncId column added above
            // needs a matching fill step here and a matching drop in Down.
            migrationBuilder.Sql(@"
                UPDATE ""SalesOrderShipments""
                SET ""CreatedBySyncId"" = (
                    SELECT ""SyncId"" FROM ""AspNetUsers""
                    WHERE ""Id"" = ""SalesOrderShipments"".""CreatedById""
                )
                WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
            ");

            // Convert empty strings to NULL for user ID fields that may have been stored as '' instead of NULL
            migrationBuilder.Sql(@"UPDATE ""Payments"" SET ""ProcessedById"" = NULL WHERE ""ProcessedById"" = '';");
            // Each clear runs after the fill for its table, so turning '' into NULL cannot change
            // the SyncId already written.
            migrationBuilder.Sql(@"UPDATE ""CustomRoles"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
            // UpdatedById on SalesOrders is resolved above but not cleared here, so '' may remain
            // in that column.
            migrationBuilder.Sql(@"UPDATE ""SalesOrders"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
            // Only CreatedById is cleared on PurchaseOrders; '' may remain in UpdatedById,
            // DeletedById and ReceivedById.
            migrationBuilder.Sql(@"UPDATE ""PurchaseOrders"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
            // CompletedById on LocationTransferLogs is not cleared here.
            migrationBuilder.Sql(@"UPDATE ""LocationTransferLogs"" SET ""InitiatedById"" = NULL WHERE ""InitiatedById"" = '';");
            // ReceivedById on PurchaseOrders is a different column and is not cleared here.
            migrationBuilder.Sql(@"UPDATE ""ReceivingSessions"" SET ""ReceivedById"" = NULL WHERE ""ReceivedById"" = '';");
            // The three UserId tables cleared here match the ActionHistory, ItemChangeLogs and
            // NotificationDismissals fills above.
            migrationBuilder.Sql(@"UPDATE ""ActionHistory"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
            migrationBuilder.Sql(@"UPDATE ""ItemChangeLogs"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
            // JobEstimatePreInspections, JobEstimatePreInspectionItems, LocationTransferItems,
            // PurchaseOrderShipments and SalesOrderShipments have no '' clearing step.
            migrationBuilder.Sql(@"UPDATE ""NotificationDismissals"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
        }

        /// <summary>
        /// Down drops only the SyncId columns. The '' to NULL change on the old ID columns is not
        /// reversed, so those rows keep NULL after rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop mirrors one AddColumn in Up; a column added there without a matching drop
            // here would remain after rollback.
            migrationBuilder.DropColumn(
                name: "ProcessedBySyncId",
                table: "Payments");

            migrationBuilder.DropColumn(
                name: "CreatedBySyncId",
                table: "CustomRoles");

            migrationBuilder.DropColumn(
                name: "InspectedBySyncId",
                table: "JobEstimatePreInspections");

            migrationBuilder.DropColumn(
                name: "CompletedBySyncId",
                table: "JobEstimatePreInspectionItems");

            migrationBuilder.DropColumn(
                name: "UserSyncId",
                table: "ActionHistory");

            migrationBuilder.DropColumn(
                name: "UserSyncId",
                table: "ItemChangeLogs");

            migrationBuilder.DropColumn(
                name: "UserSyncId",
                table: "NotificationDismissals");

            migrationBuilder.DropColumn(
                name: "UserSyncId",
                table: "Notifications");

            migrationBuilder.DropColumn(
                name: "FailedBySyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ScannedBySyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "InitiatedBySyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "CompletedBySyncId",
                table: "LocationTransferLogs");

            migrationBuilder.DropColumn(
                name: "CreatedBySyncId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "UpdatedBySyncId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "CreatedBySyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropColumn(
                name: "UpdatedBySyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropColumn(
                name: "DeletedBySyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropColumn(
                name: "ReceivedBySyncId",
                table: "PurchaseOrders");

            migrationBuilder.DropColumn(
                name: "CreatedBySyncId",
                table: "PurchaseOrderShipments");

            migrationBuilder.DropColumn(
                name: "DeletedBySyncId",
                table: "PurchaseOrderShipments");

            migrationBuilder.DropColumn(
                name: "ReceivedBySyncId",
                table: "ReceivingSessions");

            migrationBuilder.DropColumn(
                name: "CreatedBySyncId",
                table: "SalesOrderShipments");
        }

        /// <summary>
        /// The target model is left empty here, so this migration carries no model snapshot of its
        /// own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
