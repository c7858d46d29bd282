/*
 * Postgres migration that adds a required integer DeviceLeaseDays column to OrganizationSettings
 * and drops it on rollback.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260906134232_AddDeviceLeaseDays")]
    public partial class AddDeviceLeaseDays : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 30, since a non-nullable column added to a populated table needs a
            // value.
            migrationBuilder.AddColumn<int>(
                name: "DeviceLeaseDays",
                table: "OrganizationSettings",
                type: "integer",
                nullable: false,
                defaultValue: 30);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards stored values; reapplying Up resets every row to 30.
            migrationBuilder.DropColumn(
                name: "DeviceLeaseDays",
                table: "OrganizationSettings");
        }
    }
}
