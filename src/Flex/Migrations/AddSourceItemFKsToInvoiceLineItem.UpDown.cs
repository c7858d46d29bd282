/*
 * Adds four nullable columns to InvoiceLineItems so a line item can refer to a job item or a sales
 * order item, each by an integer id and a text sync id; Down drops the same four. Only plain
 * columns are added, with no foreign key constraint or index.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260318133825_AddSourceItemFKsToInvoiceLineItem")]
    public partial class AddSourceItemFKsToInvoiceLineItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and no default value is needed.
            migrationBuilder.AddColumn<int>(
                name: "JobItemId",
                table: "InvoiceLineItems",
                type: "INTEGER",
                nullable: true);

            // A separate nullable column; nothing here ties its value to JobItemId.
            migrationBuilder.AddColumn<string>(
                name: "JobItemSyncId",
                table: "InvoiceLineItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "SalesOrderItemId",
                table: "InvoiceLineItems",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SalesOrderItemSyncId",
                table: "InvoiceLineItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up column by column, and any values stored in these columns are lost on
            // rollback.
            migrationBuilder.DropColumn(
                name: "JobItemId",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "JobItemSyncId",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "SalesOrderItemId",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "SalesOrderItemSyncId",
                table: "InvoiceLineItems");
        }
    }
}
