/*
 * Adds an optional preferred-vendor reference to item templates in the Postgres schema: a nullable
 * integer column, an index on it, and a foreign key to Vendors.Id. Down undoes these steps in
 * reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260923131838_AddItemTemplatePreferredVendor")]
    public partial class AddItemTemplatePreferredVendor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing template rows get null and need no vendor.
            migrationBuilder.AddColumn<int>(
                name: "PreferredVendorId",
                table: "ItemTemplates",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplates_PreferredVendorId",
                table: "ItemTemplates",
                column: "PreferredVendorId");

            // With Restrict, deleting a vendor that any template still references fails instead of
            // cascading or clearing the column.
            migrationBuilder.AddForeignKey(
                name: "FK_ItemTemplates_Vendors_PreferredVendorId",
                table: "ItemTemplates",
                column: "PreferredVendorId",
                principalTable: "Vendors",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key depends on the column, so it has to go before the column is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_ItemTemplates_Vendors_PreferredVendorId",
                table: "ItemTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplates_PreferredVendorId",
                table: "ItemTemplates");

            // Dropping the column discards any stored vendor references.
            migrationBuilder.DropColumn(
                name: "PreferredVendorId",
                table: "ItemTemplates");
        }
    }
}
