/*
 * Schema migration that replaces the nullable Barcode text column on ItemTemplates with three
 * nullable text columns capped at 50 characters: ManufacturerSKU, ManufacturerUPC and
 * VendorPartNumber. Down reverses the schema change, and the migration attribute's identifier
 * fixes its place in the applied-migration order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251111120041_UpdateItemTemplateProductIdentifiers")]
    public partial class UpdateItemTemplateProductIdentifiers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No values are copied from Barcode before it is dropped, so existing rows start with
            // null in all three new columns.
            migrationBuilder.DropColumn(
                name: "Barcode",
                table: "ItemTemplates");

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

            migrationBuilder.AddColumn<string>(
                name: "VendorPartNumber",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 50,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the three identifier columns discards whatever they hold before Barcode is
            // restored.
            migrationBuilder.DropColumn(
                name: "ManufacturerSKU",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ManufacturerUPC",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "VendorPartNumber",
                table: "ItemTemplates");

            // Barcode returns nullable and without a length limit, so existing rows get null
            // rather than their earlier barcodes.
            migrationBuilder.AddColumn<string>(
                name: "Barcode",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);
        }
    }
}
