/*
 * Adds a required integer DeviceLeaseDays column to OrganizationSettings when applied, and drops
 * it again when rolled back.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260906134141_AddDeviceLeaseDays")]
    public partial class AddDeviceLeaseDays : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows need a value, so each one receives
            // 30.
            migrationBuilder.AddColumn<int>(
                name: "DeviceLeaseDays",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 30);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored values are lost, and reapplying Up resets every row to 30.
            migrationBuilder.DropColumn(
                name: "DeviceLeaseDays",
                table: "OrganizationSettings");
        }
    }
}
