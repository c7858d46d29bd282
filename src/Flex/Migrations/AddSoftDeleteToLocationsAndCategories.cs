using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260305192918_AddSoftDeleteToLocationsAndCategories")]
    public partial class AddSoftDeleteToLocationsAndCategories : Migration
    {
    }
}
