/*
 * Schema migration that links sales order shipments to location transfer logs, and transfer item
 * ScannedById values to users. Up adds a nullable TransferId column to SalesOrderShipments,
 * indexes it and ScannedById, then adds both foreign keys. Down undoes these steps in reverse
 * dependency order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251117192707_AddTransferIdToSalesOrderShipment")]
    public partial class AddTransferIdToSalesOrderShipment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing shipment rows get null and need no default value, and a
            // shipment can exist without a transfer.
            migrationBuilder.AddColumn<int>(
                name: "TransferId",
                table: "SalesOrderShipments",
                type: "INTEGER",
                nullable: true);

            // The index on TransferId is created before its foreign key is added.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderShipments_TransferId",
                table: "SalesOrderShipments",
                column: "TransferId");

            // Up does not add ScannedById, so this index and the next foreign key need that column
            // to already exist on LocationTransferItems.
            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_ScannedById",
                table: "LocationTransferItems",
                column: "ScannedById");

            migrationBuilder.AddForeignKey(
                name: "FK_LocationTransferItems_AspNetUsers_ScannedById",
                table: "LocationTransferItems",
                column: "ScannedById",
                principalTable: "AspNetUsers",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SalesOrderShipments_LocationTransferLogs_TransferId",
                table: "SalesOrderShipments",
                column: "TransferId",
                principalTable: "LocationTransferLogs",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped first because they reference the indexed columns
            // removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferItems_AspNetUsers_ScannedById",
                table: "LocationTransferItems");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesOrderShipments_LocationTransferLogs_TransferId",
                table: "SalesOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_SalesOrderShipments_TransferId",
                table: "SalesOrderShipments");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_ScannedById",
                table: "LocationTransferItems");

            // Dropping this column discards any stored transfer links. ScannedById stays because
            // Up did not create it.
            migrationBuilder.DropColumn(
                name: "TransferId",
                table: "SalesOrderShipments");
        }
    }
}
