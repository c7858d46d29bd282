using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260923131811_AddItemTemplatePreferredVendor")]
    public partial class AddItemTemplatePreferredVendor : Migration
    {
    }
}
