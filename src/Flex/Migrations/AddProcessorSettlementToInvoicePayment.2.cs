using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260914044136_AddProcessorSettlementToInvoicePayment")]
    public partial class AddProcessorSettlementToInvoicePayment : Migration
    {
    }
}
