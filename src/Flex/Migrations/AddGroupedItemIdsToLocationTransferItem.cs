using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251118171540_AddGroupedItemIdsToLocationTransferItem")]
    public partial class AddGroupedItemIdsToLocationTransferItem : Migration
    {
    }
}
