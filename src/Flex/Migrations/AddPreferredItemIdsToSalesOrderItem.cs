using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260311231536_AddPreferredItemIdsToSalesOrderItem")]
    public partial class AddPreferredItemIdsToSalesOrderItem : Migration
    {
    }
}
