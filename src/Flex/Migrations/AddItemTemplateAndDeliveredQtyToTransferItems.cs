/*
 * Extends the LocationTransferItems table with an optional link to an ItemTemplates row, a text
 * sync identifier for that template and a delivered quantity, and undoes exactly that on rollback.
 * Up adds the columns before the index and foreign key that rely on them, and Down removes them in
 * the opposite order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260704055316_AddItemTemplateAndDeliveredQtyToTransferItems")]
    public partial class AddItemTemplateAndDeliveredQtyToTransferItems : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three new columns are nullable, so rows already in the table stay valid and hold
            // null until the application fills them.
            migrationBuilder.AddColumn<int>(
                name: "ItemTemplateId",
                table: "LocationTransferItems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ItemTemplateSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "QuantityDelivered",
                table: "LocationTransferItems",
                type: "INTEGER",
                nullable: true);

            // Indexes the column that the foreign key below is defined on, so transfer items can
            // be looked up by template.
            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_ItemTemplateId",
                table: "LocationTransferItems",
                column: "ItemTemplateId");

            migrationBuilder.AddForeignKey(
                name: "FK_LocationTransferItems_ItemTemplates_ItemTemplateId",
                table: "LocationTransferItems",
                column: "ItemTemplateId",
                principalTable: "ItemTemplates",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before its index and column, because it still uses both
            // while it exists.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferItems_ItemTemplates_ItemTemplateId",
                table: "LocationTransferItems");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_ItemTemplateId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ItemTemplateSyncId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "QuantityDelivered",
                table: "LocationTransferItems");
        }
    }
}
