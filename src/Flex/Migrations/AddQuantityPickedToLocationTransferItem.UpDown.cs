/*
 * Adds a nullable integer QuantityPicked column to the LocationTransferItems table when the
 * migration is applied, and removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251118153844_AddQuantityPickedToLocationTransferItem")]
    public partial class AddQuantityPickedToLocationTransferItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default value and simply hold NULL.
            migrationBuilder.AddColumn<int>(
                name: "QuantityPicked",
                table: "LocationTransferItems",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any picked quantities stored since Up ran.
            migrationBuilder.DropColumn(
                name: "QuantityPicked",
                table: "LocationTransferItems");
        }
    }
}
