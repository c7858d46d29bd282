using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Flex.Migrations
{
    public partial class MakeTransferLocationsNullable : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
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

            migrationBuilder.Sql(@"
                INSERT INTO LocationTransferLogs_New
                SELECT * FROM LocationTransferLogs;
            ");

            migrationBuilder.Sql("DROP TABLE LocationTransferLogs;");

            migrationBuilder.Sql("ALTER TABLE LocationTransferLogs_New RENAME TO LocationTransferLogs;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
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

            migrationBuilder.Sql("DROP TABLE LocationTransferLogs;");

            migrationBuilder.Sql("ALTER TABLE LocationTransferLogs_Old RENAME TO LocationTransferLogs;");
        }
    }
}
