/*
 * Rolls back the price tier schema by dropping three tables, with PriceTierGroups dropped last.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    public partial class AddPriceTierTables : Migration
    {
        /// <summary>
        /// Runs when this migration is reverted, and dropping each table also discards all rows
        /// stored in it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ItemTemplatePriceTiers");

            migrationBuilder.DropTable(
                name: "PriceTierGroupMembers");

            migrationBuilder.DropTable(
                name: "PriceTierGroups");
        }
    }
}
