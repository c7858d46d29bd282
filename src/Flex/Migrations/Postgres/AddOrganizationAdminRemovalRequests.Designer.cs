using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260923163442_AddOrganizationAdminRemovalRequests")]
    public partial class AddOrganizationAdminRemovalRequests : Migration
    {
    }
}
