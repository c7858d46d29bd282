/*
 * Reverses the schema change by dropping the SalesOrderUpdates table and removing the
 * StoreCreditApplied column from SalesOrders.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddSalesOrderStoreCreditAndUpdates : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every row it holds.
            migrationBuilder.DropTable(
                name: "SalesOrderUpdates");

            // Any stored StoreCreditApplied values are lost with the column.
            migrationBuilder.DropColumn(
                name: "StoreCreditApplied",
                table: "SalesOrders");
        }
    }
}
