/*
 * Adds two nullable text columns, PreferredVendorSyncId and VendorPartNumber, to the ItemTemplates
 * table on upgrade, and drops the same two on rollback.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260923131811_AddItemTemplatePreferredVendor")]
    public partial class AddItemTemplatePreferredVendor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows already in ItemTemplates get null here and the
            // migration needs no backfill.
            migrationBuilder.AddColumn<string>(
                name: "PreferredVendorSyncId",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            // The 100 in maxLength is the only length limit this migration sets on either column.
            migrationBuilder.AddColumn<string>(
                name: "VendorPartNumber",
                table: "ItemTemplates",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes the columns and any vendor values saved in them.
            migrationBuilder.DropColumn(
                name: "PreferredVendorSyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "VendorPartNumber",
                table: "ItemTemplates");
        }
    }
}
