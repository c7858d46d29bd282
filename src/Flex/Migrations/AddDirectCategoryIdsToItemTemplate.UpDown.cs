/*
 * Adds a nullable TEXT column DirectCategoryIds to ItemTemplates in Up and drops it in Down, so
 * the ApplicationDbContext schema can move either way.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260120203619_AddDirectCategoryIdsToItemTemplate")]
    public partial class AddDirectCategoryIdsToItemTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and read null afterwards.
            migrationBuilder.AddColumn<string>(
                name: "DirectCategoryIds",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Discards any stored values; running Up again restores the column empty.
            migrationBuilder.DropColumn(
                name: "DirectCategoryIds",
                table: "ItemTemplates");
        }
    }
}
