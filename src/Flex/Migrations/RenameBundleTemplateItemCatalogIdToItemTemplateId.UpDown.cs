/*
 * Renames the ItemCatalogId column of the BundleTemplateItems table to ItemTemplateId for
 * ApplicationDbContext, and renames it back on rollback.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260204165156_RenameBundleTemplateItemCatalogIdToItemTemplateId")]
    public partial class RenameBundleTemplateItemCatalogIdToItemTemplateId : Migration
    {
        /// <summary>
        /// The column is renamed in place rather than dropped and re-added, so stored values are
        /// kept.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "ItemCatalogId",
                table: "BundleTemplateItems",
                newName: "ItemTemplateId");
        }

        /// <summary>
        /// This mirrors Up exactly, so rolling back restores the old column name.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.RenameColumn(
                name: "ItemTemplateId",
                table: "BundleTemplateItems",
                newName: "ItemCatalogId");
        }
    }
}
