/*
 * Applies an Entity Framework Core schema migration that adds sub-unit selling columns to the
 * LocationTransferItems, ItemTemplates and Items tables, plus an index on one ItemTemplates
 * column. Up adds the seven columns and the index, and Down removes them, taking the index off
 * first. Rolling back discards whatever those columns held, and reapplying Up brings back only the
 * defaults.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260902234009_AddSubUnitSelling")]
    public partial class AddSubUnitSelling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so transfer items that already exist read this column as null.
            migrationBuilder.AddColumn<string>(
                name: "SubUnitDrawsJson",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            // Non-nullable, so the default of 0 is written into every existing row; without a
            // default the new column would have no value to give them.
            migrationBuilder.AddColumn<int>(
                name: "SubUnitShortfallUnits",
                table: "LocationTransferItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The bool is stored in an INTEGER column, and the default of false marks every
            // existing template as not sold by units.
            migrationBuilder.AddColumn<bool>(
                name: "SellByUnits",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "SubUnitParentTemplateSyncId",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            // The maxLength of 50 limits how much text the column accepts.
            migrationBuilder.AddColumn<string>(
                name: "UnitName",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "UnitsPerParent",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "UnitsConsumed",
                table: "Items",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The index is not unique, so several templates may carry the same parent sync id.
            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplates_SubUnitParentTemplateSyncId",
                table: "ItemTemplates",
                column: "SubUnitParentTemplateSyncId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ItemTemplates_SubUnitParentTemplateSyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "SubUnitDrawsJson",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "SubUnitShortfallUnits",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "SellByUnits",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "SubUnitParentTemplateSyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "UnitName",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "UnitsPerParent",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "UnitsConsumed",
                table: "Items");
        }
    }
}
