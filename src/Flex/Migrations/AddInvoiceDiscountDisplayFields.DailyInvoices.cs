/*
 * Adds two required decimal columns to the DailyInvoices table in Up and drops the same two
 * columns in Down, so a rollback restores the table's earlier shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260706124941_AddInvoiceDiscountDisplayFields")]
    public partial class AddInvoiceDiscountDisplayFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so the default of 0 is what lets rows that already exist
            // take a value when the column is added.
            migrationBuilder.AddColumn<decimal>(
                name: "NetAfterDiscountCash",
                table: "DailyInvoices",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // This column gets the same settings as the one above, so existing invoices read 0
            // here as well.
            migrationBuilder.AddColumn<decimal>(
                name: "RatePendingAmount",
                table: "DailyInvoices",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever values it holds, and running Up again will not
            // bring them back.
            migrationBuilder.DropColumn(
                name: "NetAfterDiscountCash",
                table: "DailyInvoices");

            migrationBuilder.DropColumn(
                name: "RatePendingAmount",
                table: "DailyInvoices");
        }
    }
}
