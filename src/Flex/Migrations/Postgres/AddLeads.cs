/*
 * Reverses this Entity Framework Core migration by dropping the LeadMessages table and then the
 * Leads table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddLeads : Migration
    {
        /// <summary>
        /// Runs when the database is rolled back past this migration; dropping the tables also
        /// deletes every row stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LeadMessages");

            migrationBuilder.DropTable(
                name: "Leads");
        }
    }

}
