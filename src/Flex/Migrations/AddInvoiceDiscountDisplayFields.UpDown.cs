/*
 * Adds seven discount display columns when migrating up, three to Invoices and four to
 * InvoiceLineItems, and removes the same seven when migrating down. Each column added in Up has a
 * matching drop in Down, so a rollback returns both tables to their earlier set of columns.
 */
namespace Flex.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260706124941_AddInvoiceDiscountDisplayFields")]
    public partial class AddInvoiceDiscountDisplayFields : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Non-nullable, so invoice rows that already exist get the default 1; precision 9 with
            // scale 6 leaves three digits before the point, so the largest value is 999.999999.
            migrationBuilder.AddColumn<decimal>(
                name: "JobDiscountFactor",
                table: "Invoices",
                type: "TEXT",
                precision: 9,
                scale: 6,
                nullable: false,
                defaultValue: 1m);

            // Nullable, so invoices that exist before this migration keep null here; values are
            // capped at 500 characters.
            migrationBuilder.AddColumn<string>(
                name: "JobDiscountNote",
                table: "Invoices",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            // Precision 5 with scale 2 allows values up to 999.99, for example 12.50; existing
            // invoices stay null.
            migrationBuilder.AddColumn<decimal>(
                name: "JobDiscountPercent",
                table: "Invoices",
                type: "TEXT",
                precision: 5,
                scale: 2,
                nullable: true);

            // Existing line items get 0 here and in DiscountPercent, because both columns are
            // required.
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

            // Nullable, unlike DiscountAmount, so existing line items start with no stored price
            // here.
            migrationBuilder.AddColumn<decimal>(
                name: "OriginalUnitPrice",
                table: "InvoiceLineItems",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any data written to them after Up ran.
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
