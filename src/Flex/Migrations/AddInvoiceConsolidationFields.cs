/*
 * Adds invoice consolidation to the Invoices table: Up adds three columns, indexes the merge link
 * and makes it a foreign key back to Invoices itself. Down undoes the same steps in reverse order,
 * dropping the key before the index and columns it depends on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <summary>
    /// Adds fields to support invoice consolidation:
    /// - ConsolidatedIntoInvoiceId: tracks which consolidated invoice a source invoice was merged into
    /// - IsConsolidatedInvoice: flag to identify invoices created from consolidation
    /// - SourceInvoiceIds: source invoice IDs (for consolidated invoices)
    /// </summary>
    [DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [Migration("20251119213852_AddInvoiceConsolidationFields")]
    public partial class AddInvoiceConsolidationFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoices get null and need no backfill.
            migrationBuilder.AddColumn<int>(
                name: "ConsolidatedIntoInvoiceId",
                table: "Invoices",
                type: "INTEGER",
                nullable: true);

            // The flag is stored as an integer column; since it is non-null, the default of false
            // fills every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "IsConsolidatedInvoice",
                table: "Invoices",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The schema stores this as free text capped at 4000 characters and does not enforce
            // any format for the IDs.
            migrationBuilder.AddColumn<string>(
                name: "SourceInvoiceIds",
                table: "Invoices",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Invoices_ConsolidatedIntoInvoiceId",
                table: "Invoices",
                column: "ConsolidatedIntoInvoiceId");

            // Points at the same table's Id, and NoAction means no cascade, so deleting an invoice
            // still referenced by others is refused rather than nulling or deleting them.
            migrationBuilder.AddForeignKey(
                name: "FK_Invoices_Invoices_ConsolidatedIntoInvoiceId",
                table: "Invoices",
                column: "ConsolidatedIntoInvoiceId",
                principalTable: "Invoices",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must run before the index and column drops, since the key depends on that column.
            migrationBuilder.DropForeignKey(
                name: "FK_Invoices_Invoices_ConsolidatedIntoInvoiceId",
                table: "Invoices");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_ConsolidatedIntoInvoiceId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "ConsolidatedIntoInvoiceId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "IsConsolidatedInvoice",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "SourceInvoiceIds",
                table: "Invoices");
        }
    }
}
