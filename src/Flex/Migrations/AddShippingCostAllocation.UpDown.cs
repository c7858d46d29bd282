/*
 * Adds a non-nullable allocation-method integer to purchase order shipments and an optional
 * item-to-shipment link, and reverses both changes. Up adds the columns first, then the index and
 * foreign key that depend on the item column. Down removes them in the reverse order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251202160730_AddShippingCostAllocation")]
    public partial class AddShippingCostAllocation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing shipment rows receive 0 because the column cannot be null.
            migrationBuilder.AddColumn<int>(
                name: "ShippingCostAllocationMethod",
                table: "PurchaseOrderShipments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The column is nullable, so existing items need no value and stay unlinked.
            migrationBuilder.AddColumn<int>(
                name: "SourceShipmentId",
                table: "Items",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Items_SourceShipmentId",
                table: "Items",
                column: "SourceShipmentId");

            // With NoAction, deleting a shipment does not cascade to or clear linked items, so the
            // constraint rejects the delete while items still reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_Items_PurchaseOrderShipments_SourceShipmentId",
                table: "Items",
                column: "SourceShipmentId",
                principalTable: "PurchaseOrderShipments",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first, since it depends on the index and column removed
            // below.
            migrationBuilder.DropForeignKey(
                name: "FK_Items_PurchaseOrderShipments_SourceShipmentId",
                table: "Items");

            migrationBuilder.DropIndex(
                name: "IX_Items_SourceShipmentId",
                table: "Items");

            migrationBuilder.DropColumn(
                name: "ShippingCostAllocationMethod",
                table: "PurchaseOrderShipments");

            // This column can only be dropped once its key and index are gone.
            migrationBuilder.DropColumn(
                name: "SourceShipmentId",
                table: "Items");
        }
    }
}
