/*
 * Entity Framework Core migration that adds two nullable TEXT columns to the ImportJobs table in
 * Up and drops the same two columns in Down, so rolling back restores the table's prior shape.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260108231649_AddCategoryColumnFieldsToImportJob")]
    public partial class AddCategoryColumnFieldsToImportJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing ImportJobs rows need no default and simply hold null here.
            migrationBuilder.AddColumn<string>(
                name: "CategoryColumnsJson",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);

            // Added the same way as CategoryColumnsJson; the database stores plain text, so
            // nothing here checks that the contents are JSON.
            migrationBuilder.AddColumn<string>(
                name: "CategoryMappingJson",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and a later Up re-adds the column empty.
            migrationBuilder.DropColumn(
                name: "CategoryColumnsJson",
                table: "ImportJobs");

            // Reverses the second AddColumn in Up.
            migrationBuilder.DropColumn(
                name: "CategoryMappingJson",
                table: "ImportJobs");
        }
    }
}
