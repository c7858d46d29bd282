/*
 * Rolling this migration back removes the OrganizationAdminRemovalRequests table from the Postgres
 * schema.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddOrganizationAdminRemovalRequests : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every request row stored in it, so rollback loses
            // that data.
            migrationBuilder.DropTable(
                name: "OrganizationAdminRemovalRequests");
        }
    }
}
