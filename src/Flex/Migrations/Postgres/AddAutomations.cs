/*
 * Reverts a Postgres schema migration by dropping the AutomationRules and AutomationRuns tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddAutomations : Migration
    {
        /// <summary>
        /// Dropping the tables discards any rows stored in both of them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("AutomationRules");
            migrationBuilder.DropTable("AutomationRuns");
        }
    }
}
