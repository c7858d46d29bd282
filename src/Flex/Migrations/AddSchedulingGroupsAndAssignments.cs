/*
 * Undoes the scheduling schema change by dropping the JobAssignments, ScheduleGroupMembers and
 * ScheduleGroups tables and the ScheduledDurationMinutes column on Jobs.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260905045600_AddSchedulingGroupsAndAssignments")]
    public partial class AddSchedulingGroupsAndAssignments : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table deletes its rows, so rolling back loses all stored assignments and
            // group membership data.
            migrationBuilder.DropTable(
                name: "JobAssignments");

            migrationBuilder.DropTable(
                name: "ScheduleGroupMembers");

            migrationBuilder.DropTable(
                name: "ScheduleGroups");

            // Any stored duration values are discarded with the column.
            migrationBuilder.DropColumn(
                name: "ScheduledDurationMinutes",
                table: "Jobs");
        }
    }
}
