using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;
#nullable disable
namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706181450_AddConfigurationSummaryToInvoiceLineItems")]
    public partial class AddConfigurationSummaryToInvoiceLineItems : Migration
    {
    }
}
