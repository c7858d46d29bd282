/*
 * An Entity Framework Core migration that adds a required boolean SecondFactorVerified column to
 * the LocalAuthTokens table in Up and drops it again in Down.
 */
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260924151435_AddLocalAuthTokenSecondFactorVerified")]
    public partial class AddLocalAuthTokenSecondFactorVerified : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so the false default fills it in for every existing
            // token row when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "SecondFactorVerified",
                table: "LocalAuthTokens",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored flag, and reapplying Up sets them all to false.
            migrationBuilder.DropColumn(
                name: "SecondFactorVerified",
                table: "LocalAuthTokens");
        }
    }
}
