/*
 * An Entity Framework Core migration for PostgreSQL. Up adds a nullable unit price column to
 * invoice lines and a required duplicate-import counter to imported invoices; Down drops both
 * columns.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260310052343_AddImportDuplicateAndPriceFields")]
    public partial class AddImportDuplicateAndPriceFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoice lines stay empty instead of getting an invented price.
            // numeric(18,2) keeps two decimal places, so PostgreSQL stores 12.345 as 12.35.
            migrationBuilder.AddColumn<decimal>(
                name: "UnitPrice",
                table: "InvoiceLines",
                type: "numeric(18,2)",
                nullable: true);

            // The column is non-nullable, so the default of 0 is what fills rows that already
            // exist.
            migrationBuilder.AddColumn<int>(
                name: "DuplicateImportCount",
                table: "ImportedInvoices",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values written since Up ran.
            migrationBuilder.DropColumn(
                name: "UnitPrice",
                table: "InvoiceLines");

            migrationBuilder.DropColumn(
                name: "DuplicateImportCount",
                table: "ImportedInvoices");
        }
    }
}
