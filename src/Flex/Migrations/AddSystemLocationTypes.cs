/*
 * Adds an IsSystemType flag to LocationTypes, seeds three system location types for organization
 * 1, moves existing locations from user-created types onto the matching system type, then deletes
 * user types left unused. Up runs in a fixed order: the column must exist before the inserts set
 * it, the inserts must come before the updates that look the system types up, and the delete runs
 * last so it sees the final references. The updates run Transport Vehicle, then Job Site, then
 * Fixed Company Location. A location whose user type has both IsTransportVehicle and IsJobSite set
 * ends up as Transport Vehicle, because later updates only match types with IsSystemType = 0. Down
 * removes the system types and then the column.
 */
using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251129154742_AddSystemLocationTypes")]
    public partial class AddSystemLocationTypes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false marks every existing row as a non-system type, which is what
            // the later updates and the delete select on with IsSystemType = 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystemType",
                table: "LocationTypes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Seed default system location types for organization ID 1
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            
            // Each seed is an INSERT ... SELECT guarded by its WHERE clause, so a row is added
            // only when organization 1 exists and no system type with that name is present.
            // Running it again inserts nothing. With no organization 1, nothing is seeded, and
            // each update's EXISTS guard then leaves Locations unchanged. The formatted now value
            // is interpolated into all three inserts, so they share one CreatedAt.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Fixed Company Location', 'A warehouse, office, shelf, storage bin, or any place where workers do work or items are stored that are not job sites', 0, 0, 0, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Fixed Company Location' AND IsSystemType = 1)
            ");
            
            // Job Site is the only seed with ConsumesInventory set, alongside IsJobSite.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Job Site', 'A customer service address or job location - items delivered here are consumed and removed from company inventory', 0, 1, 1, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Job Site' AND IsSystemType = 1)
            ");
            
            // Transport Vehicle is the only seed with IsTransportVehicle set, and no seed sets
            // both flags.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Transport Vehicle', 'Any work vehicle that moves items or workers between locations', 1, 0, 0, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Transport Vehicle' AND IsSystemType = 1)
            ");

            // Migrate existing locations to use proper location types
            // Update Transport Vehicle locations to use the system Transport Vehicle type
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Transport Vehicle' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsTransportVehicle = 1 AND IsSystemType = 0)
                  AND EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Transport Vehicle' AND IsSystemType = 1)
            ");
            
            // Update Job Site locations to use the system Job Site type
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Job Site' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsJobSite = 1 AND IsSystemType = 0)
                  AND EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Job Site' AND IsSystemType = 1)
            ");
            
            // Update Fixed Company Location locations to use the system Fixed Company Location type
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Fixed Company Location' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsTransportVehicle = 0 AND IsJobSite = 0 AND IsSystemType = 0)
                  AND EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Fixed Company Location' AND IsSystemType = 1)
            ");
            
            // Delete user-created location types that no location still uses
            migrationBuilder.Sql(@"
                DELETE FROM LocationTypes WHERE IsSystemType = 0
                  AND Id NOT IN (SELECT LocationTypeId FROM Locations WHERE LocationTypeId IS NOT NULL)
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Delete all system location types (can't migrate back to user types automatically)
            migrationBuilder.Sql(@"
                DELETE FROM LocationTypes WHERE IsSystemType = 1
            ");
            
            // The column is dropped only after the delete, because that delete filters on
            // IsSystemType.
            migrationBuilder.DropColumn(
                name: "IsSystemType",
                table: "LocationTypes");
        }
    }
}
