/*
 * Rolls back the item modifier schema by dropping the selections table first, then the options
 * table, then the groups table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// Adds item-level modifier / add-on management.
    ///
    /// - New tables: ItemTemplateModifierGroups, ItemTemplateModifierOptions,
    ///   JobItemModifierSelections.
    /// </summary>
    public partial class AddItemModifierAddOnTables : Migration
    {
        /// <summary>
        /// Runs when the database is reverted past this migration, and each drop deletes the table
        /// together with all its rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "JobItemModifierSelections");

            migrationBuilder.DropTable(name: "ItemTemplateModifierOptions");

            migrationBuilder.DropTable(name: "ItemTemplateModifierGroups");
        }

    }
}
