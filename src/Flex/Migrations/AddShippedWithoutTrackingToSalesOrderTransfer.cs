/*
 * Adds a required boolean ShippedWithoutTracking column to the SalesOrderTransfers table, and
 * removes it again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20251208174041_AddShippedWithoutTrackingToSalesOrderTransfer")]
    public partial class AddShippedWithoutTrackingToSalesOrderTransfer : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the false default is what fills every row that
            // already exists when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "ShippedWithoutTracking",
                table: "SalesOrderTransfers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column also discards any flag values stored in it.
            migrationBuilder.DropColumn(
                name: "ShippedWithoutTracking",
                table: "SalesOrderTransfers");
        }
    }
}
