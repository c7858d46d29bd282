/*
 * Rolls the database schema back by dropping the OrganizationExportDownloads and
 * OrganizationExportSchedules tables.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    public partial class AddScheduledExport : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes its stored rows, so rolling back loses any saved
            // export data.
            migrationBuilder.DropTable(
                name: "OrganizationExportDownloads");

            migrationBuilder.DropTable(
                name: "OrganizationExportSchedules");
        }
    }
}
