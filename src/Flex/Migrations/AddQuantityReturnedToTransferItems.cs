/*
 * Adds a QuantityReturned column to TransferItems, plus a stored computed QuantityOutstanding
 * column that the database derives from the sent, received and returned quantities; Down removes
 * both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260704090456_AddQuantityReturnedToTransferItems")]
    public partial class AddQuantityReturnedToTransferItems : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows are filled with 0, so for them the computed column below starts as
            // sent minus received.
            migrationBuilder.AddColumn<decimal>(
                name: "QuantityReturned",
                table: "TransferItems",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Must run after QuantityReturned is added because the expression references it;
            // stored means the value is recalculated and saved on each write, e.g. sent 10,
            // received 6, returned 1 gives 4.
            migrationBuilder.AddColumn<decimal>(
                name: "QuantityOutstanding",
                table: "TransferItems",
                type: "numeric",
                nullable: false,
                computedColumnSql: "\"QuantitySent\" - \"QuantityReceived\" - \"QuantityReturned\"",
                stored: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before QuantityReturned, reversing the order of Up, since its expression
            // still depends on that column.
            migrationBuilder.DropColumn(
                name: "QuantityOutstanding",
                table: "TransferItems");

            migrationBuilder.DropColumn(
                name: "QuantityReturned",
                table: "TransferItems");
        }
    }
}
