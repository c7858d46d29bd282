using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260923031831_AddRequireTwoFactorToOrganizationSettings")]
    public partial class AddRequireTwoFactorToOrganizationSettings : Migration
    {
    }
}
