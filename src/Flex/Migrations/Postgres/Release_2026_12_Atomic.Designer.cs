using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations.Postgres;

[DbContext(typeof(PostgresApplicationDbContext))]
[Migration("20261202015538_Release_2026_12_Atomic")]
public partial class Release_2026_12_Atomic : Migration
{
}
