/*
 * Reverts this migration's schema by dropping the JobAssignments, ScheduleGroupMembers and
 * ScheduleGroups tables and the ScheduledDurationMinutes column on Jobs.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Flex.Migrations.Postgres
{
    public partial class AddScheduleGroupsAndAssignments : Migration
    {
        /// <summary>
        /// EF Core runs Down when the database is rolled back to a migration earlier than this one.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "JobAssignments");

            migrationBuilder.DropTable(
                name: "ScheduleGroupMembers");

            migrationBuilder.DropTable(
                name: "ScheduleGroups");

            // Dropping the column discards its stored values, so reapplying the migration cannot
            // restore them.
            migrationBuilder.DropColumn(
                name: "ScheduledDurationMinutes",
                table: "Jobs");
        }
    }
}
