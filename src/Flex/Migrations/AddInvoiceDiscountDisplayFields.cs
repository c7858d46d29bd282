/*
 * Adds seven discount-related columns to the existing Invoices and InvoiceLineItems tables, and
 * Down drops the same seven columns to restore the earlier schema. Decimal columns use the TEXT
 * type, which is how EF Core's SQLite provider stores decimal values. Precision and scale state
 * the range each value is expected to fit.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706124941_AddInvoiceDiscountDisplayFields")]
    public partial class AddInvoiceDiscountDisplayFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every invoice row that already exists receives the
            // default of 1 when the column is added.
            migrationBuilder.AddColumn<decimal>(
                name: "JobDiscountFactor",
                table: "Invoices",
                type: "TEXT",
                precision: 9,
                scale: 6,
                nullable: false,
                defaultValue: 1m);

            // This column is nullable with no default, so existing invoices keep null for the
            // note.
            migrationBuilder.AddColumn<string>(
                name: "JobDiscountNote",
                table: "Invoices",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            // Precision 5 with scale 2 allows values up to 999.99, which covers 0 to 100 percent.
            // Existing invoices get null here rather than a percentage.
            migrationBuilder.AddColumn<decimal>(
                name: "JobDiscountPercent",
                table: "Invoices",
                type: "TEXT",
                precision: 5,
                scale: 2,
                nullable: true);

            // This column and DiscountPercent below are both non-nullable, so existing line items
            // start with 0 in each.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "InvoiceLineItems",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "InvoiceLineItems",
                type: "TEXT",
                precision: 5,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                table: "InvoiceLineItems",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            // This column is nullable, so line items created before this migration hold null here
            // instead of a price.
            migrationBuilder.AddColumn<decimal>(
                name: "OriginalUnitPrice",
                table: "InvoiceLineItems",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each column that Up added, so any data stored in these seven columns is
            // lost on rollback.
            migrationBuilder.DropColumn(
                name: "JobDiscountFactor",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "JobDiscountNote",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "JobDiscountPercent",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "Notes",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "OriginalUnitPrice",
                table: "InvoiceLineItems");
        }
    }
}
