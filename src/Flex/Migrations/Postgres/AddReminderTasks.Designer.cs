#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260929030939_AddReminderTasks")]
    public partial class AddReminderTasks : Migration
    {
    }
}
