/*
 * Adds a required integer LeaseDays column to the Devices table when migrating up and removes it
 * when migrating down.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260906134141_AddDeviceLeaseDays")]
    public partial class AddDeviceLeaseDays : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive 3 because the column is non-nullable, and inserts that omit
            // the column also get 3 at the database level.
            migrationBuilder.AddColumn<int>(
                name: "LeaseDays",
                table: "Devices",
                type: "integer",
                nullable: false,
                defaultValue: 3);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the stored lease values, so rolling back and reapplying
            // resets every device to 3.
            migrationBuilder.DropColumn(
                name: "LeaseDays",
                table: "Devices");
        }
    }
}
