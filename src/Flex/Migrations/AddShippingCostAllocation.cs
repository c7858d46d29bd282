using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251202160730_AddShippingCostAllocation")]
    public partial class AddShippingCostAllocation : Migration
    {
    }
}
