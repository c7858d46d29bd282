using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Flex.Data;
#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260923052226_AddMcpOperationToApiRequestLogs")]
    public partial class AddMcpOperationToApiRequestLogs : Migration
    {
    }
}
