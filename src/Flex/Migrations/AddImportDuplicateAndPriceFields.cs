/*
 * Adds two nullable TEXT columns for JSON payloads to the ImportJobs table on upgrade, and drops
 * them again on downgrade.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddImportDuplicateAndPriceFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing ImportJobs rows need no default and simply hold null after the
            // upgrade.
            migrationBuilder.AddColumn<string>(
                name: "DualPriceConfigJson",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DuplicateResolutionJson",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any JSON already stored in them; a later Up brings
            // them back empty.
            migrationBuilder.DropColumn(
                name: "DualPriceConfigJson",
                table: "ImportJobs");

            migrationBuilder.DropColumn(
                name: "DuplicateResolutionJson",
                table: "ImportJobs");
        }
    }
}
