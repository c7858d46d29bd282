/*
 * Converts location types from per-user rows to three shared system rows. Up adds an IsSystemType
 * flag, inserts the system types for organization 1, moves every Location onto the system type
 * that matches its old type's flags, then deletes all non-system types. The order matters: the
 * inserts must come first so the update subqueries find ids, and the updates must come before the
 * delete so Locations are moved off the rows being removed. Down deletes the system rows and drops
 * the flag; it does not recreate the deleted user types.
 */
using System;
using Flex.Data;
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
            // The false default marks every existing row as a non-system type, and later
            // statements rely on that when they select the old types with IsSystemType = 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsSystemType",
                table: "LocationTypes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Insert system types (required without corresponding user type)
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            // The WHERE guards make each insert do nothing when organization 1 is missing or a
            // system type with this name already exists, so a rerun adds no duplicate. The UTC
            // timestamp is written into the SQL as text.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Fixed Company Location', 'A warehouse, office, shelf, storage bin, or any place where workers do work or items are stored that are not job sites', 0, 0, 0, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Fixed Company Location' AND IsSystemType = 1)
            ");

            // Job Site is the only system type that sets both IsJobSite and ConsumesInventory.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Job Site', 'A customer service address or job location - items delivered here are consumed and removed from company inventory', 0, 1, 1, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Job Site' AND IsSystemType = 1)
            ");

            // Transport Vehicle sets only IsTransportVehicle.
            migrationBuilder.Sql($@"
                INSERT INTO LocationTypes (Name, Description, IsTransportVehicle, IsJobSite, ConsumesInventory, IsSystemType, OrganizationId, CreatedAt, RowVersion)
                SELECT 'Transport Vehicle', 'Any work vehicle that moves items or workers between locations', 1, 0, 0, 1, 1, '{now}', X'00000000'
                WHERE EXISTS (SELECT 1 FROM Organizations WHERE Id = 1)
                  AND NOT EXISTS (SELECT 1 FROM LocationTypes WHERE Name = 'Transport Vehicle' AND IsSystemType = 1)
            ");

            // Migrate existing Locations to use system types based on old user type flags
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Transport Vehicle' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsTransportVehicle = 1 AND IsSystemType = 0)
            ");

            // This runs after the transport update. A user type flagged as both transport and job
            // site has already had its locations moved to the system Transport Vehicle row, so it
            // no longer matches here and transport wins.
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Job Site' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsJobSite = 1 AND IsSystemType = 0)
            ");

            // This catches the remaining user types, which have neither flag set, before the
            // delete below removes every non-system row.
            migrationBuilder.Sql(@"
                UPDATE Locations
                SET LocationTypeId = (SELECT Id FROM LocationTypes WHERE Name = 'Fixed Company Location' AND IsSystemType = 1)
                WHERE LocationTypeId IN (SELECT Id FROM LocationTypes WHERE IsTransportVehicle = 0 AND IsJobSite = 0 AND IsSystemType = 0)
            ");

            // Delete old user-created location types (they're no longer needed)
            migrationBuilder.Sql(@"
                DELETE FROM LocationTypes WHERE IsSystemType = 0
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This runs before the drop because its filter needs the IsSystemType column.
            migrationBuilder.Sql(@"
                DELETE FROM LocationTypes WHERE IsSystemType = 1
            ");

            // The column is dropped last, after the delete that filters on it.
            migrationBuilder.DropColumn(
                name: "IsSystemType",
                table: "LocationTypes");
        }
    }
}
