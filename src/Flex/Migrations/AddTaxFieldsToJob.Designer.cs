using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260226174553_AddTaxFieldsToJob")]
    public partial class AddTaxFieldsToJob : Migration
    {
    }
}
