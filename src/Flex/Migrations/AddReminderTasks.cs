/*
 * Rolls back an Entity Framework Core migration by dropping the ReminderTasks table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddReminderTasks : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it.
            migrationBuilder.DropTable(
                name: "ReminderTasks");
        }
    }
}
