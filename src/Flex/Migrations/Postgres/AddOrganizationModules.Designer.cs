using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260905043843_AddOrganizationModules")]
    public partial class AddOrganizationModules : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, so this public parameterless constructor must
        /// stay; the Migration attribute's id sets where it runs in the ordering.
        /// </summary>
        public AddOrganizationModules()
        {
        }
    }
}
