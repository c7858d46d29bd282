/*
 * Adds payment-link settings to OrganizationSettings and a ProcessorName column with a filtered
 * unique index to InvoicePayments; Down removes them again, dropping the index before the columns.
 */
#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261120201631_AddCustomProcessorPayLink")]
    public partial class AddCustomProcessorPayLink : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Not nullable, so existing rows are filled with the default false.
            migrationBuilder.AddColumn<bool>(
                name: "PaymentLinkEnabled",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows get null here.
            migrationBuilder.AddColumn<string>(
                name: "PaymentLinkTemplate",
                table: "OrganizationSettings",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ProcessorName",
                table: "InvoicePayments",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // Runs after ProcessorName is added because the index uses it. Only rows with a
            // ProcessorTransactionId are checked, so a second row with the same four values is
            // rejected, while the same transaction id on another InvoiceId is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePayments_ProcessorTransaction",
                table: "InvoicePayments",
                columns: new[] { "Processor", "ProcessorName", "ProcessorTransactionId", "InvoiceId" },
                unique: true,
                filter: "\"ProcessorTransactionId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropped first because the index uses ProcessorName, which is removed below.
            migrationBuilder.DropIndex(
                name: "IX_InvoicePayments_ProcessorTransaction",
                table: "InvoicePayments");

            migrationBuilder.DropColumn(
                name: "PaymentLinkEnabled",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "PaymentLinkTemplate",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "ProcessorName",
                table: "InvoicePayments");
        }
    }
}
