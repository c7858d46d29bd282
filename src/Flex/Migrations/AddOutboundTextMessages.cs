/*
 * Rolling back this Entity Framework Core migration drops the OutboundTextMessages table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddOutboundTextMessages : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it, so that data is lost on
            // rollback.
            migrationBuilder.DropTable(
                name: "OutboundTextMessages");
        }
    }
}
