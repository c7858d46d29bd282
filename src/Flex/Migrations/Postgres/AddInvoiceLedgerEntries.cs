using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Flex.Data;

#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20261124021947_AddInvoiceLedgerEntries")]
    public partial class AddInvoiceLedgerEntries : Migration
    {
    }
}
