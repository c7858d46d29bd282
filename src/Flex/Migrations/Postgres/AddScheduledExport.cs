/*
 * Reverses the scheduled-export migration on PostgreSQL by dropping its two tables, removing the
 * export downloads table first and the export schedules table second.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    public partial class AddScheduledExport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "OrganizationExportDownloads");

            migrationBuilder.DropTable(
                name: "OrganizationExportSchedules");
        }
    }
}
