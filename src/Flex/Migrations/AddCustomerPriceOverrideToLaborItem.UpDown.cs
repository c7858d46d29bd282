/*
 * Adds a nullable decimal CustomerPriceOverride column to LaborItems in Up and drops it in Down,
 * so the two steps undo each other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::Flex.Data.ApplicationDbContext))]
    [Migration("20260219185841_AddCustomerPriceOverrideToLaborItem")]
    public partial class AddCustomerPriceOverrideToLaborItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value; the decimal is stored with column type
            // TEXT.
            migrationBuilder.AddColumn<decimal>(
                name: "CustomerPriceOverride",
                table: "LaborItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored override values are lost when this runs.
            migrationBuilder.DropColumn(
                name: "CustomerPriceOverride",
                table: "LaborItems");
        }
    }
}
