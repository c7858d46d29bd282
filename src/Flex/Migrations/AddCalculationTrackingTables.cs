/*
 * Rolls back an Entity Framework Core migration by dropping three tables, which deletes every row
 * they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddCalculationTrackingTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable call removes one table by name, so the name strings must match the
            // table names in the database exactly.
            migrationBuilder.DropTable(
                name: "ActionHistory");

            migrationBuilder.DropTable(
                name: "CalculationDependencies");

            migrationBuilder.DropTable(
                name: "CalculationPropertyReferences");
        }

    }
}
