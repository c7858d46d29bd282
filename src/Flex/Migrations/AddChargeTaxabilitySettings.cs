using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260220202647_AddChargeTaxabilitySettings")]
    public partial class AddChargeTaxabilitySettings : Migration
    {
    }
}
