/*
 * Rebuilds the LocationTransferLogs table so that SourceLocationId and DestinationLocationId
 * accept NULL, and Down rebuilds it again with those two columns back to NOT NULL. Both directions
 * use the same four steps in the same order: create a copy of the table with the new schema, copy
 * the rows, drop the original, then rename the copy. Every step runs as raw SQL through
 * migrationBuilder.Sql, so the two CREATE TABLE column lists must be kept in step with each other
 * and with the live table by hand. Up copies with SELECT *, which matches columns by position, so
 * the existing table must have the same twenty columns in the same order as the new definition.
 * Both copies keep each row's Id, so rows keep their identity across the rebuild.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <inheritdoc />
[DbContext(typeof(Flex.Data.ApplicationDbContext))]
[Migration("20251025210603_MakeTransferLocationsNullable")]
public partial class MakeTransferLocationsNullable : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite doesn't support ALTER COLUMN, so we need to recreate the table
        migrationBuilder.Sql(@"
                CREATE TABLE LocationTransferLogs_New (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    SourceLocationId INTEGER NULL,
                    DestinationLocationId INTEGER NULL,
                    TransferDate TEXT NOT NULL,
                    Notes TEXT NULL,
                    Status INTEGER NOT NULL,
                    OrganizationId INTEGER NOT NULL,
                    InitiatedById TEXT NOT NULL,
                    CompletedById TEXT NULL,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NULL,
                    RowVersion BLOB NOT NULL DEFAULT (randomblob(8)),
                    RequiresApproval INTEGER NOT NULL,
                    JobId INTEGER NULL,
                    IsJobTransfer INTEGER NOT NULL,
                    SalesOrderId INTEGER NULL,
                    IsSalesOrderTransfer INTEGER NOT NULL,
                    HasWaypoints INTEGER NOT NULL,
                    CurrentWaypointId INTEGER NULL,
                    TransportVehicleId INTEGER NULL,
                    FOREIGN KEY (SourceLocationId) REFERENCES Locations(Id),
                    FOREIGN KEY (DestinationLocationId) REFERENCES Locations(Id),
                    FOREIGN KEY (OrganizationId) REFERENCES Organizations(Id),
                    FOREIGN KEY (InitiatedById) REFERENCES AspNetUsers(Id),
                    FOREIGN KEY (CompletedById) REFERENCES AspNetUsers(Id),
                    FOREIGN KEY (JobId) REFERENCES Jobs(Id),
                    FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id),
                    FOREIGN KEY (CurrentWaypointId) REFERENCES TransferWaypoints(Id),
                    FOREIGN KEY (TransportVehicleId) REFERENCES Locations(Id)
                );
            ");

        // Copy data from old table to new table
        migrationBuilder.Sql(@"
                INSERT INTO LocationTransferLogs_New
                SELECT * FROM LocationTransferLogs;
            ");

        // Drop old table
        migrationBuilder.Sql("DROP TABLE LocationTransferLogs;");

        // Rename new table to original name
        migrationBuilder.Sql("ALTER TABLE LocationTransferLogs_New RENAME TO LocationTransferLogs;");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Revert: Make the columns NOT NULL again
        migrationBuilder.Sql(@"
                CREATE TABLE LocationTransferLogs_Old (
                    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    SourceLocationId INTEGER NOT NULL,
                    DestinationLocationId INTEGER NOT NULL,
                    TransferDate TEXT NOT NULL,
                    Notes TEXT NULL,
                    Status INTEGER NOT NULL,
                    OrganizationId INTEGER NOT NULL,
                    InitiatedById TEXT NOT NULL,
                    CompletedById TEXT NULL,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NULL,
                    RowVersion BLOB NOT NULL DEFAULT (randomblob(8)),
                    RequiresApproval INTEGER NOT NULL,
                    JobId INTEGER NULL,
                    IsJobTransfer INTEGER NOT NULL,
                    SalesOrderId INTEGER NULL,
                    IsSalesOrderTransfer INTEGER NOT NULL,
                    HasWaypoints INTEGER NOT NULL,
                    CurrentWaypointId INTEGER NULL,
                    TransportVehicleId INTEGER NULL,
                    FOREIGN KEY (SourceLocationId) REFERENCES Locations(Id),
                    FOREIGN KEY (DestinationLocationId) REFERENCES Locations(Id),
                    FOREIGN KEY (OrganizationId) REFERENCES Organizations(Id),
                    FOREIGN KEY (InitiatedById) REFERENCES AspNetUsers(Id),
                    FOREIGN KEY (CompletedById) REFERENCES AspNetUsers(Id),
                    FOREIGN KEY (JobId) REFERENCES Jobs(Id),
                    FOREIGN KEY (SalesOrderId) REFERENCES SalesOrders(Id),
                    FOREIGN KEY (CurrentWaypointId) REFERENCES TransferWaypoints(Id),
                    FOREIGN KEY (TransportVehicleId) REFERENCES Locations(Id)
                );
            ");

        // Columns are listed explicitly because an INSERT without a column list fills the target
        // by position, so this list must follow the order of the LocationTransferLogs_Old
        // definition. COALESCE replaces NULL with 0 so that rows saved while the columns were
        // nullable still satisfy NOT NULL. For example, a row with SourceLocationId NULL and
        // DestinationLocationId 7 is copied as 0 and 7. RowVersion is copied as well, so the
        // randomblob default does not produce new values here.
        migrationBuilder.Sql(@"
                INSERT INTO LocationTransferLogs_Old
                SELECT
                    Id,
                    COALESCE(SourceLocationId, 0),
                    COALESCE(DestinationLocationId, 0),
                    TransferDate,
                    Notes,
                    Status,
                    OrganizationId,
                    InitiatedById,
                    CompletedById,
                    CreatedAt,
                    UpdatedAt,
                    RowVersion,
                    RequiresApproval,
                    JobId,
                    IsJobTransfer,
                    SalesOrderId,
                    IsSalesOrderTransfer,
                    HasWaypoints,
                    CurrentWaypointId,
                    TransportVehicleId
                FROM LocationTransferLogs;
            ");

        // The drop comes only after the copy has run, so no rows are lost. It must also come
        // before the rename, because the copy cannot take the name while the original table still
        // holds it.
        migrationBuilder.Sql("DROP TABLE LocationTransferLogs;");
        // After the rename, the table carries its original name again with SourceLocationId and
        // DestinationLocationId back to NOT NULL. This mirrors the final step of Up.
        migrationBuilder.Sql("ALTER TABLE LocationTransferLogs_Old RENAME TO LocationTransferLogs;");
    }
}
