using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251015200700_AddAmountPaidToSalesOrder")]
    public partial class AddAmountPaidToSalesOrder : Migration
    {
        
    }
}
