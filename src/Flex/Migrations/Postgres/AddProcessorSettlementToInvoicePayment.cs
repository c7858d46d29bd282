/*
 * Adds four payment-processor columns to the Postgres InvoicePayments table in Up and drops the
 * same four in Down, so the migration can be applied and rolled back.
 */
#nullable disable
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations.Postgres;

[DbContext(typeof(PostgresApplicationDbContext))]
[Migration("20260914044258_AddProcessorSettlementToInvoicePayment")]
public partial class AddProcessorSettlementToInvoicePayment : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable integer columns need a default value so that rows already in the table can
        // be filled; existing rows get 0 here and in Processor.
        migrationBuilder.AddColumn<int>(
            name: "FeeStatus",
            table: "InvoicePayments",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<int>(
            name: "Processor",
            table: "InvoicePayments",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Nullable with no default, so existing rows read null rather than a fee of zero.
        migrationBuilder.AddColumn<decimal>(
            name: "ProcessorFee",
            table: "InvoicePayments",
            type: "numeric",
            nullable: true);

        // The 100-character limit matches maxLength, so longer values fail at the database.
        migrationBuilder.AddColumn<string>(
            name: "ProcessorTransactionId",
            table: "InvoicePayments",
            type: "character varying(100)",
            maxLength: 100,
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns deletes any values stored in them; rolling back cannot restore
        // them.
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
