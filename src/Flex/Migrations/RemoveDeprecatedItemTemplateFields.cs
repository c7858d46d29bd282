/*
 * Removes four text columns from the ItemTemplates table when the migration is applied, and adds
 * them back when it is rolled back. Up and Down mirror each other column for column, so Entity
 * Framework Core can move the schema in either direction.
 */
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251113172120_RemoveDeprecatedItemTemplateFields")]
    public partial class RemoveDeprecatedItemTemplateFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values, so a later rollback recreates only
            // empty columns.
            migrationBuilder.DropColumn(
                name: "ManufacturerSKU",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ManufacturerUPC",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "VendorName",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "VendorPartNumber",
                table: "ItemTemplates");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each column comes back nullable, so rows that already exist get null instead of
            // needing a default value.
            migrationBuilder.AddColumn<string>(
                name: "ManufacturerSKU",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ManufacturerUPC",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // VendorName is restored without a 50-character limit, unlike the other three columns.
            migrationBuilder.AddColumn<string>(
                name: "VendorName",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VendorPartNumber",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 50,
                nullable: true);
        }
    }
}
