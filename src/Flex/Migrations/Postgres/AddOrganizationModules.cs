/*
 * Reverses the schema migration by dropping the OrganizationModules table and the Industry column
 * of OrganizationSettings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddOrganizationModules : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every row it holds.
            migrationBuilder.DropTable(
                name: "OrganizationModules");

            // Any Industry values stored in OrganizationSettings rows are lost.
            migrationBuilder.DropColumn(
                name: "Industry",
                table: "OrganizationSettings");
        }
    }
}
