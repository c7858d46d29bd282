/*
 * Entity Framework Core migration for the PostgreSQL context whose Down step reverts the schema by
 * removing the ReminderTasks table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Flex.Data;
#nullable disable
namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260929030939_AddReminderTasks")]
    public partial class AddReminderTasks : Migration
    {
        /// <summary>
        /// Runs when the database is migrated back to a point before this migration.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(name: "ReminderTasks");
        }
    }
}
