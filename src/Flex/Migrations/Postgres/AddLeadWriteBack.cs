using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20261111214010_AddLeadWriteBack")]
    public partial class AddLeadWriteBack : Migration
    {
    }
}
