using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres;

[DbContext(typeof(PostgresApplicationDbContext))]
[Migration("20260906134232_AddDeviceLeaseDays")]
public partial class AddDeviceLeaseDays : Migration
{
}
