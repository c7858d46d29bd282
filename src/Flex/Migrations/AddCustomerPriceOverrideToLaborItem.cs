/*
 * Adds a nullable decimal CustomerPriceOverride column to the WorkOrderLaborItems table when
 * applied, and removes it when rolled back.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260219185841_AddCustomerPriceOverrideToLaborItem")]
    public partial class AddCustomerPriceOverrideToLaborItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing labor item rows need no default and hold null until a value is
            // set.
            migrationBuilder.AddColumn<decimal>(
                name: "CustomerPriceOverride",
                table: "WorkOrderLaborItems",
                type: "numeric",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column along with any override values stored in it.
            migrationBuilder.DropColumn(
                name: "CustomerPriceOverride",
                table: "WorkOrderLaborItems");
        }
    }
}
