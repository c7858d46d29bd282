/*
 * Entity Framework Core migration that adds an optional ConfigurationSummary text column to
 * InvoiceLineItems and drops it again on rollback.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706181450_AddConfigurationSummaryToInvoiceLineItems")]
    public partial class AddConfigurationSummaryToInvoiceLineItems : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing line item rows take null and need no default value when the
            // column is added.
            migrationBuilder.AddColumn<string>(
                name: "ConfigurationSummary",
                table: "InvoiceLineItems",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every stored summary along with the column.
            migrationBuilder.DropColumn(
                name: "ConfigurationSummary",
                table: "InvoiceLineItems");
        }
    }
}
