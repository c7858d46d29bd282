using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260901205359_AddSetupCompletedUtcToOrganizationSettings")]
    public partial class AddSetupCompletedUtcToOrganizationSettings : Migration
    {
    }
}
