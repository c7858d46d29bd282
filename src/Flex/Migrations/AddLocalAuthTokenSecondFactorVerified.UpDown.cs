/*
 * Adds a required boolean SecondFactorVerified column to local_auth_tokens when applied and drops
 * it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260924151435_AddLocalAuthTokenSecondFactorVerified")]
    public partial class AddLocalAuthTokenSecondFactorVerified : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row, so the non-nullable column can be added
            // to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "SecondFactorVerified",
                table: "local_auth_tokens",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the stored flags, so re-applying Up resets every token
            // to false.
            migrationBuilder.DropColumn(
                name: "SecondFactorVerified",
                table: "local_auth_tokens");
        }
    }
}
