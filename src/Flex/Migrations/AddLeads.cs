/*
 * Rolls back the leads schema change by removing the LeadMessages table first and then the Leads
 * table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddLeads : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "LeadMessages");
            migrationBuilder.DropTable(name: "Leads");
        }
    }
}
