using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260914044258_AddProcessorSettlementToInvoicePayment")]
    public partial class AddProcessorSettlementToInvoicePayment : Migration
    {
    }
}
