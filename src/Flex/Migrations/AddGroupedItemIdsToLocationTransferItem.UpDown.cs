/*
 * Adds a nullable text column, GroupedItemIds, to the LocationTransferItems table when applied,
 * and drops it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20251118171540_AddGroupedItemIdsToLocationTransferItem")]
    public partial class AddGroupedItemIdsToLocationTransferItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows simply get NULL, so no default value
            // is needed.
            migrationBuilder.AddColumn<string>(
                name: "GroupedItemIds",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so reapplying Up leaves every
            // row NULL.
            migrationBuilder.DropColumn(
                name: "GroupedItemIds",
                table: "LocationTransferItems");
        }
    }
}
