using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class MakeTransferLocationsNullable : Migration
    {
    }
}
