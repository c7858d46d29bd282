/*
 * Adds 22 nullable Guid columns across 15 tables, each paired with an existing string column that
 * holds an AspNetUsers Id, and then fills each one with the matching user's SyncId. Up runs three
 * phases in order. First come the schema changes, because the UPDATE statements write to columns
 * that must already exist. Next comes one correlated UPDATE per new column. Last, a set of
 * statements turns empty strings in some of the old string columns into NULL. Down removes only
 * the 22 added columns, and the attributes bind the class to ApplicationDbContext under the id EF
 * Core records once Up has run.
 */
using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations;

/// <summary>
/// Migration to add SyncId fields alongside existing string UserId fields.
/// This is the first step in migrating from string UserId to Guid SyncId foreign keys.
///
/// Migration Strategy:
/// 1. Add nullable SyncId columns alongside existing UserId columns
/// 2. Populate SyncId from existing AspNetUsers data
/// </summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260203220000_AddUserSyncIdFields")]
public class AddUserSyncIdFields : Migration
{
    /// <summary>
    /// The only ordering the statements need is that every AddColumn comes before the UPDATE that
    /// writes to it; within each block, the order of tables has no effect. Each new column is
    /// nullable, so existing rows take the column with no value supplied, and it stays NULL
    /// wherever the populate step is skipped or finds no user. The Guid values are kept in TEXT
    /// columns, and each UPDATE copies SyncId from AspNetUsers as it is stored there.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ==================== ADD NULLABLE SYNCID COLUMNS ====================

        // Payment - ProcessedById
        migrationBuilder.AddColumn<Guid>(
            name: "ProcessedBySyncId",
            table: "Payments",
            type: "TEXT",
            nullable: true);

        // CustomRole - CreatedById
        migrationBuilder.AddColumn<Guid>(
            name: "CreatedBySyncId",
            table: "CustomRoles",
            type: "TEXT",
            nullable: true);

        // JobEstimatePreInspection - InspectedById
        migrationBuilder.AddColumn<Guid>(
            name: "InspectedBySyncId",
            table: "JobEstimatePreInspections",
            type: "TEXT",
            nullable: true);

        // JobEstimatePreInspectionItem - CompletedById
        migrationBuilder.AddColumn<Guid>(
            name: "CompletedBySyncId",
            table: "JobEstimatePreInspectionItems",
            type: "TEXT",
            nullable: true);

        // ActionHistory - UserId
        migrationBuilder.AddColumn<Guid>(
            name: "UserSyncId",
            table: "ActionHistory",
            type: "TEXT",
            nullable: true);

        // ItemChangeLog - UserId
        migrationBuilder.AddColumn<Guid>(
            name: "UserSyncId",
            table: "ItemChangeLogs",
            type: "TEXT",
            nullable: true);

        // NotificationDismissal - UserId
        migrationBuilder.AddColumn<Guid>(
            name: "UserSyncId",
            table: "NotificationDismissals",
            type: "TEXT",
            nullable: true);

        // Notification - UserId
        migrationBuilder.AddColumn<Guid>(
            name: "UserSyncId",
            table: "Notifications",
            type: "TEXT",
            nullable: true);

        // LocationTransferItem - FailedById, ScannedById
        migrationBuilder.AddColumn<Guid>(
            name: "FailedBySyncId",
            table: "LocationTransferItems",
            type: "TEXT",
            nullable: true);

        // Second column on LocationTransferItems. It gets its own UPDATE below, keyed on
        // ScannedById alone, so a row can end up with ScannedBySyncId set and FailedBySyncId NULL,
        // or the other way round, depending on which string column held a value.
        migrationBuilder.AddColumn<Guid>(
            name: "ScannedBySyncId",
            table: "LocationTransferItems",
            type: "TEXT",
            nullable: true);

        // LocationTransferLog - InitiatedById, CompletedById
        migrationBuilder.AddColumn<Guid>(
            name: "InitiatedBySyncId",
            table: "LocationTransferLogs",
            type: "TEXT",
            nullable: true);

        // Second new column on LocationTransferLogs, named like the one on
        // JobEstimatePreInspectionItems. The two are separate columns on separate tables, each
        // filled from its own table's CompletedById.
        migrationBuilder.AddColumn<Guid>(
            name: "CompletedBySyncId",
            table: "LocationTransferLogs",
            type: "TEXT",
            nullable: true);

        // SalesOrder - CreatedById, UpdatedById
        migrationBuilder.AddColumn<Guid>(
            name: "CreatedBySyncId",
            table: "SalesOrders",
            type: "TEXT",
            nullable: true);

        // SalesOrders receives two columns, and each is filled by its own UPDATE. A row whose
        // UpdatedById is NULL or '' keeps UpdatedBySyncId NULL even when CreatedBySyncId is
        // filled.
        migrationBuilder.AddColumn<Guid>(
            name: "UpdatedBySyncId",
            table: "SalesOrders",
            type: "TEXT",
            nullable: true);

        // PurchaseOrder - CreatedById, UpdatedById, DeletedById, ReceivedById
        migrationBuilder.AddColumn<Guid>(
            name: "CreatedBySyncId",
            table: "PurchaseOrders",
            type: "TEXT",
            nullable: true);

        // The populate step fills this column through a subquery matched on AspNetUsers.Id. For
        // example, a row with UpdatedById 'u1', where AspNetUsers has Id 'u1' with SyncId G, gets
        // UpdatedBySyncId = G. Since Id is the Identity user key, at most one user row matches.
        migrationBuilder.AddColumn<Guid>(
            name: "UpdatedBySyncId",
            table: "PurchaseOrders",
            type: "TEXT",
            nullable: true);

        // The populate WHERE clause skips rows whose DeletedById is NULL or '', so on most rows
        // this column is left NULL rather than set to a looked-up value.
        migrationBuilder.AddColumn<Guid>(
            name: "DeletedBySyncId",
            table: "PurchaseOrders",
            type: "TEXT",
            nullable: true);

        // If ReceivedById holds a string that matches no AspNetUsers row, the scalar subquery
        // yields NULL, and the UPDATE writes NULL here instead of failing. The column therefore
        // cannot tell a missing user apart from a row that never had a receiver.
        migrationBuilder.AddColumn<Guid>(
            name: "ReceivedBySyncId",
            table: "PurchaseOrders",
            type: "TEXT",
            nullable: true);

        // PurchaseOrderShipment - CreatedById, DeletedById
        migrationBuilder.AddColumn<Guid>(
            name: "CreatedBySyncId",
            table: "PurchaseOrderShipments",
            type: "TEXT",
            nullable: true);

        // This is the second column added to PurchaseOrderShipments. Like the other new columns,
        // it carries no foreign-key constraint here, so the populate step and later writes are not
        // checked against AspNetUsers by the database.
        migrationBuilder.AddColumn<Guid>(
            name: "DeletedBySyncId",
            table: "PurchaseOrderShipments",
            type: "TEXT",
            nullable: true);

        // ReceivingSession - ReceivedById
        migrationBuilder.AddColumn<Guid>(
            name: "ReceivedBySyncId",
            table: "ReceivingSessions",
            type: "TEXT",
            nullable: true);

        // SalesOrderShipment - CreatedById
        migrationBuilder.AddColumn<Guid>(
            name: "CreatedBySyncId",
            table: "SalesOrderShipments",
            type: "TEXT",
            nullable: true);

        // ==================== POPULATE SYNCID FROM EXISTING DATA ====================

        // Payment.ProcessedById -> ProcessedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""Payments""
            SET ""ProcessedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""Payments"".""ProcessedById""
            )
            WHERE ""ProcessedById"" IS NOT NULL AND ""ProcessedById"" != '';
        ");

        // CustomRole.CreatedById -> CreatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""CustomRoles""
            SET ""CreatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""CustomRoles"".""CreatedById""
            )
            WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
        ");

        // JobEstimatePreInspection.InspectedById -> InspectedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""JobEstimatePreInspections""
            SET ""InspectedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""JobEstimatePreInspections"".""InspectedById""
            )
            WHERE ""InspectedById"" IS NOT NULL AND ""InspectedById"" != '';
        ");

        // JobEstimatePreInspectionItem.CompletedById -> CompletedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""JobEstimatePreInspectionItems""
            SET ""CompletedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""JobEstimatePreInspectionItems"".""CompletedById""
            )
            WHERE ""CompletedById"" IS NOT NULL AND ""CompletedById"" != '';
        ");

        // ActionHistory.UserId -> UserSyncId
        migrationBuilder.Sql(@"
            UPDATE ""ActionHistory""
            SET ""UserSyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""ActionHistory"".""UserId""
            )
            WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
        ");

        // ItemChangeLog.UserId -> UserSyncId
        migrationBuilder.Sql(@"
            UPDATE ""ItemChangeLogs""
            SET ""UserSyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""ItemChangeLogs"".""UserId""
            )
            WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
        ");

        // NotificationDismissal.UserId -> UserSyncId
        migrationBuilder.Sql(@"
            UPDATE ""NotificationDismissals""
            SET ""UserSyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""NotificationDismissals"".""UserId""
            )
            WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
        ");

        // Notification.UserId -> UserSyncId
        migrationBuilder.Sql(@"
            UPDATE ""Notifications""
            SET ""UserSyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""Notifications"".""UserId""
            )
            WHERE ""UserId"" IS NOT NULL AND ""UserId"" != '';
        ");

        // LocationTransferItem.FailedById -> FailedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""LocationTransferItems""
            SET ""FailedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""LocationTransferItems"".""FailedById""
            )
            WHERE ""FailedById"" IS NOT NULL AND ""FailedById"" != '';
        ");

        // LocationTransferItem.ScannedById -> ScannedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""LocationTransferItems""
            SET ""ScannedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""LocationTransferItems"".""ScannedById""
            )
            WHERE ""ScannedById"" IS NOT NULL AND ""ScannedById"" != '';
        ");

        // LocationTransferLog.InitiatedById -> InitiatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""LocationTransferLogs""
            SET ""InitiatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""LocationTransferLogs"".""InitiatedById""
            )
            WHERE ""InitiatedById"" IS NOT NULL AND ""InitiatedById"" != '';
        ");

        // LocationTransferLog.CompletedById -> CompletedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""LocationTransferLogs""
            SET ""CompletedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""LocationTransferLogs"".""CompletedById""
            )
            WHERE ""CompletedById"" IS NOT NULL AND ""CompletedById"" != '';
        ");

        // SalesOrder.CreatedById -> CreatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""SalesOrders""
            SET ""CreatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""SalesOrders"".""CreatedById""
            )
            WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
        ");

        // SalesOrder.UpdatedById -> UpdatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""SalesOrders""
            SET ""UpdatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""SalesOrders"".""UpdatedById""
            )
            WHERE ""UpdatedById"" IS NOT NULL AND ""UpdatedById"" != '';
        ");

        // PurchaseOrder.CreatedById -> CreatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrders""
            SET ""CreatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrders"".""CreatedById""
            )
            WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
        ");

        // PurchaseOrder.UpdatedById -> UpdatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrders""
            SET ""UpdatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrders"".""UpdatedById""
            )
            WHERE ""UpdatedById"" IS NOT NULL AND ""UpdatedById"" != '';
        ");

        // PurchaseOrder.DeletedById -> DeletedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrders""
            SET ""DeletedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrders"".""DeletedById""
            )
            WHERE ""DeletedById"" IS NOT NULL AND ""DeletedById"" != '';
        ");

        // PurchaseOrder.ReceivedById -> ReceivedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrders""
            SET ""ReceivedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrders"".""ReceivedById""
            )
            WHERE ""ReceivedById"" IS NOT NULL AND ""ReceivedById"" != '';
        ");

        // PurchaseOrderShipment.CreatedById -> CreatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrderShipments""
            SET ""CreatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrderShipments"".""CreatedById""
            )
            WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
        ");

        // PurchaseOrderShipment.DeletedById -> DeletedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""PurchaseOrderShipments""
            SET ""DeletedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""PurchaseOrderShipments"".""DeletedById""
            )
            WHERE ""DeletedById"" IS NOT NULL AND ""DeletedById"" != '';
        ");

        // ReceivingSession.ReceivedById -> ReceivedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""ReceivingSessions""
            SET ""ReceivedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""ReceivingSessions"".""ReceivedById""
            )
            WHERE ""ReceivedById"" IS NOT NULL AND ""ReceivedById"" != '';
        ");

        // SalesOrderShipment.CreatedById -> CreatedBySyncId
        migrationBuilder.Sql(@"
            UPDATE ""SalesOrderShipments""
            SET ""CreatedBySyncId"" = (
                SELECT ""SyncId"" FROM ""AspNetUsers""
                WHERE ""Id"" = ""SalesOrderShipments"".""CreatedById""
            )
            WHERE ""CreatedById"" IS NOT NULL AND ""CreatedById"" != '';
        ");

        // ==================== UPDATE NULL/EMPTY STRINGS TO NULL ====================
        // Explicitly convert any empty strings to NULL for consistency

        migrationBuilder.Sql(@"UPDATE ""Payments"" SET ""ProcessedById"" = NULL WHERE ""ProcessedById"" = '';");
        // These statements run after the populate step. Rows that held '' were already skipped
        // there by the != '' filter, so their SyncId is NULL whether this cleanup runs before or
        // after populating. Only the CustomRoles CreatedById column is cleared on this line.
        migrationBuilder.Sql(@"UPDATE ""CustomRoles"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
        // Only CreatedById is cleared on SalesOrders. Its UpdatedById column, although populated
        // above, is not touched by this block and keeps any empty strings it holds.
        migrationBuilder.Sql(@"UPDATE ""SalesOrders"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
        // Only CreatedById is cleared on PurchaseOrders. UpdatedById, DeletedById and ReceivedById
        // keep any empty strings, though their SyncId columns were still left NULL for those rows
        // by the populate filter.
        migrationBuilder.Sql(@"UPDATE ""PurchaseOrders"" SET ""CreatedById"" = NULL WHERE ""CreatedById"" = '';");
        // Only InitiatedById is cleared on LocationTransferLogs. CompletedById on the same table
        // is not part of this block.
        migrationBuilder.Sql(@"UPDATE ""LocationTransferLogs"" SET ""InitiatedById"" = NULL WHERE ""InitiatedById"" = '';");
        // Rows in ReceivingSessions with ReceivedById '' become NULL. After this, the string and
        // SyncId columns on such rows are both NULL.
        migrationBuilder.Sql(@"UPDATE ""ReceivingSessions"" SET ""ReceivedById"" = NULL WHERE ""ReceivedById"" = '';");
        // The ActionHistory, ItemChangeLogs and NotificationDismissals statements clear UserId.
        // The Notifications table, which also gained a UserSyncId column, has no cleanup statement
        // in this block.
        migrationBuilder.Sql(@"UPDATE ""ActionHistory"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
        // Any ItemChangeLogs row cleared here was already skipped by the populate filter, so its
        // UserSyncId stays NULL.
        migrationBuilder.Sql(@"UPDATE ""ItemChangeLogs"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
        // Last statement of Up. Nothing after it reads the string columns, so the NULL conversion
        // only affects how the data is stored for later code.
        migrationBuilder.Sql(@"UPDATE ""NotificationDismissals"" SET ""UserId"" = NULL WHERE ""UserId"" = '';");
    }

    /// <summary>
    /// Reverses the schema part of Up by dropping each added column. It does not turn NULL back
    /// into '' in the string columns changed by the cleanup block, so a rollback leaves those rows
    /// holding NULL.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Drop all SyncId columns
        migrationBuilder.DropColumn(name: "ProcessedBySyncId", table: "Payments");
        // Each DropColumn pairs a column name with its table. Several names such as
        // CreatedBySyncId appear on more than one table, so the table argument decides which
        // column is removed.
        migrationBuilder.DropColumn(name: "CreatedBySyncId", table: "CustomRoles");
        migrationBuilder.DropColumn(name: "InspectedBySyncId", table: "JobEstimatePreInspections");
        migrationBuilder.DropColumn(name: "CompletedBySyncId", table: "JobEstimatePreInspectionItems");
        // UserSyncId is dropped from four tables, ActionHistory, ItemChangeLogs,
        // NotificationDismissals and Notifications, matching the four AddColumn calls in Up that
        // use that name.
        migrationBuilder.DropColumn(name: "UserSyncId", table: "ActionHistory");
        migrationBuilder.DropColumn(name: "UserSyncId", table: "ItemChangeLogs");
        migrationBuilder.DropColumn(name: "UserSyncId", table: "NotificationDismissals");
        migrationBuilder.DropColumn(name: "UserSyncId", table: "Notifications");
        // LocationTransferItems received two columns in Up, so it needs two drops here, this one
        // and the next.
        migrationBuilder.DropColumn(name: "FailedBySyncId", table: "LocationTransferItems");
        migrationBuilder.DropColumn(name: "ScannedBySyncId", table: "LocationTransferItems");
        // Both LocationTransferLogs columns are dropped, InitiatedBySyncId here and
        // CompletedBySyncId on the next line.
        migrationBuilder.DropColumn(name: "InitiatedBySyncId", table: "LocationTransferLogs");
        migrationBuilder.DropColumn(name: "CompletedBySyncId", table: "LocationTransferLogs");
        migrationBuilder.DropColumn(name: "CreatedBySyncId", table: "SalesOrders");
        migrationBuilder.DropColumn(name: "UpdatedBySyncId", table: "SalesOrders");
        // PurchaseOrders takes four drops, one per column added in Up: CreatedBySyncId,
        // UpdatedBySyncId, DeletedBySyncId and ReceivedBySyncId.
        migrationBuilder.DropColumn(name: "CreatedBySyncId", table: "PurchaseOrders");
        migrationBuilder.DropColumn(name: "UpdatedBySyncId", table: "PurchaseOrders");
        migrationBuilder.DropColumn(name: "DeletedBySyncId", table: "PurchaseOrders");
        migrationBuilder.DropColumn(name: "ReceivedBySyncId", table: "PurchaseOrders");
        // PurchaseOrderShipments received CreatedBySyncId and DeletedBySyncId in Up, and both are
        // removed here.
        migrationBuilder.DropColumn(name: "CreatedBySyncId", table: "PurchaseOrderShipments");
        migrationBuilder.DropColumn(name: "DeletedBySyncId", table: "PurchaseOrderShipments");
        migrationBuilder.DropColumn(name: "ReceivedBySyncId", table: "ReceivingSessions");
        // Last of the 22 drops, mirroring the last AddColumn in Up. Any column added to Up needs a
        // matching drop in this method, or a rollback leaves that column in place.
        migrationBuilder.DropColumn(name: "CreatedBySyncId", table: "SalesOrderShipments");
    }

    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
    }
}
