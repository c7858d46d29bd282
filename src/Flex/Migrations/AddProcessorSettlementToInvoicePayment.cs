/*
 * Adds four settlement columns to the InvoicePayments table when applied, and drops those same
 * four when reverted, so Up and Down mirror each other. The attributes tie the migration to
 * ApplicationDbContext and give EF Core the id that orders it among the other migrations.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260914044136_AddProcessorSettlementToInvoicePayment")]
    public partial class AddProcessorSettlementToInvoicePayment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of 0 is what every row already in the
            // table receives when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "FeeStatus",
                table: "InvoicePayments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Same rule as FeeStatus: existing rows get 0 here.
            migrationBuilder.AddColumn<int>(
                name: "Processor",
                table: "InvoicePayments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Stored with the TEXT store type and left nullable, so existing rows hold no fee
            // rather than a zero fee.
            migrationBuilder.AddColumn<decimal>(
                name: "ProcessorFee",
                table: "InvoicePayments",
                type: "TEXT",
                nullable: true);

            // Limited to 100 characters and nullable, so older payments need no id.
            migrationBuilder.AddColumn<string>(
                name: "ProcessorTransactionId",
                table: "InvoicePayments",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the column data. Running Up again restores the columns, but
            // existing rows get only the defaults.
            migrationBuilder.DropColumn(
                name: "FeeStatus",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "Processor",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "ProcessorFee",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "ProcessorTransactionId",
                table: "InvoicePayments");
        }
    }
}
