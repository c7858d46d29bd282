/*
 * An Entity Framework Core migration that reshapes the BundleTemplateItems link table and renames
 * one QuoteItems column. Up removes the table's foreign keys, composite primary key and indexes.
 * It then renames the two link columns to ItemTemplateId and BundleTemplateId, adds an integer Id
 * as the new primary key, and rebuilds indexes and foreign keys under the new names. Down takes
 * the same steps in reverse to bring back the composite key, the unique pair index and the old
 * names. Each method removes constraints before renaming and adds them back afterwards, so every
 * constraint refers to columns by the names they have at that point.
 */
using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260204165156_RenameBundleTemplateItemCatalogIdToItemTemplateId")]
    public partial class RenameBundleTemplateItemCatalogIdToItemTemplateId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both foreign keys refer to columns by their old names, so they are removed before
            // the renames and added again at the end under new names.
            migrationBuilder.DropForeignKey(
                name: "FK_BundleTemplateItems_ItemBundleTemplates_BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems");

            migrationBuilder.DropForeignKey(
                name: "FK_BundleTemplateItems_ItemTemplates_BundleTemplateItemCatalogItemId",
                table: "BundleTemplateItems");

            // The composite primary key has to go before the new Id column can take the
            // PK_BundleTemplateItems name.
            migrationBuilder.DropPrimaryKey(
                name: "PK_BundleTemplateItems",
                table: "BundleTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_BundleTemplateItemCatalogItemId",
                table: "BundleTemplateItems");

            // This unique index over the pair is not recreated as unique. After Up, neither the
            // key nor any index stops the same item template appearing twice in one bundle
            // template.
            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_BundleTemplateItemCatalogItemId_BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems");

            // Hour is renamed in place to Version. Its type and stored values are left as they
            // are.
            migrationBuilder.RenameColumn(
                name: "Hour",
                table: "QuoteItems",
                newName: "Version");

            migrationBuilder.RenameColumn(
                name: "BundleTemplateItemCatalogItemId",
                table: "BundleTemplateItems",
                newName: "ItemTemplateId");

            migrationBuilder.RenameColumn(
                name: "BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems",
                newName: "BundleTemplateId");

            // Only the BundleTemplateId index is renamed. The single-column index on the item
            // column was dropped above and is created fresh below.
            migrationBuilder.RenameIndex(
                name: "IX_BundleTemplateItems_BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems",
                newName: "IX_BundleTemplateItems_BundleTemplateId");

            // The default of 0 fills the NOT NULL column for rows that already exist. The
            // Sqlite:Autoincrement annotation asks the SQLite provider to generate values for it.
            migrationBuilder.AddColumn<int>(
                name: "Id",
                table: "BundleTemplateItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0)
                .Annotation("Sqlite:Autoincrement", true);

            // The primary key keeps its old name but now covers Id alone.
            migrationBuilder.AddPrimaryKey(
                name: "PK_BundleTemplateItems",
                table: "BundleTemplateItems",
                column: "Id");

            // This index is non-unique and leads with BundleTemplateId, so it serves lookups by
            // bundle template as well as by the full pair.
            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_BundleTemplateId_ItemTemplateId",
                table: "BundleTemplateItems",
                columns: new[] { "BundleTemplateId", "ItemTemplateId" });

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_ItemTemplateId",
                table: "BundleTemplateItems",
                column: "ItemTemplateId");

            // Cascade means that deleting a bundle template also deletes its item rows.
            migrationBuilder.AddForeignKey(
                name: "FK_BundleTemplateItems_ItemBundleTemplates_BundleTemplateId",
                table: "BundleTemplateItems",
                column: "BundleTemplateId",
                principalTable: "ItemBundleTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Restrict blocks deleting an item template while any bundle row still references it.
            migrationBuilder.AddForeignKey(
                name: "FK_BundleTemplateItems_ItemTemplates_ItemTemplateId",
                table: "BundleTemplateItems",
                column: "ItemTemplateId",
                principalTable: "ItemTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down first removes the constraints that use the new names, because the renames below
            // would otherwise leave them pointing at columns that no longer exist.
            migrationBuilder.DropForeignKey(
                name: "FK_BundleTemplateItems_ItemBundleTemplates_BundleTemplateId",
                table: "BundleTemplateItems");

            migrationBuilder.DropForeignKey(
                name: "FK_BundleTemplateItems_ItemTemplates_ItemTemplateId",
                table: "BundleTemplateItems");

            migrationBuilder.DropPrimaryKey(
                name: "PK_BundleTemplateItems",
                table: "BundleTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_BundleTemplateId_ItemTemplateId",
                table: "BundleTemplateItems");

            migrationBuilder.DropIndex(
                name: "IX_BundleTemplateItems_ItemTemplateId",
                table: "BundleTemplateItems");

            // Dropping Id discards the surrogate keys. If duplicate pairs were added while Up was
            // in effect, restoring the composite key below fails on them.
            migrationBuilder.DropColumn(
                name: "Id",
                table: "BundleTemplateItems");

            // Undoes the QuoteItems rename. Existing values are kept under the name Hour.
            migrationBuilder.RenameColumn(
                name: "Version",
                table: "QuoteItems",
                newName: "Hour");

            migrationBuilder.RenameColumn(
                name: "ItemTemplateId",
                table: "BundleTemplateItems",
                newName: "BundleTemplateItemCatalogItemId");

            migrationBuilder.RenameColumn(
                name: "BundleTemplateId",
                table: "BundleTemplateItems",
                newName: "BundleTemplateItemBundleTemplateId");

            migrationBuilder.RenameIndex(
                name: "IX_BundleTemplateItems_BundleTemplateId",
                table: "BundleTemplateItems",
                newName: "IX_BundleTemplateItems_BundleTemplateItemBundleTemplateId");

            // The restored composite key lists the item column first and the bundle column second,
            // matching the unique index created just below.
            migrationBuilder.AddPrimaryKey(
                name: "PK_BundleTemplateItems",
                table: "BundleTemplateItems",
                columns: new[] { "BundleTemplateItemCatalogItemId", "BundleTemplateItemBundleTemplateId" });

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_BundleTemplateItemCatalogItemId",
                table: "BundleTemplateItems",
                column: "BundleTemplateItemCatalogItemId");

            migrationBuilder.CreateIndex(
                name: "IX_BundleTemplateItems_BundleTemplateItemCatalogItemId_BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems",
                columns: new[] { "BundleTemplateItemCatalogItemId", "BundleTemplateItemBundleTemplateId" },
                unique: true);

            // Both foreign keys come back with the same delete rules Up used: cascade from bundle
            // templates and restrict from item templates.
            migrationBuilder.AddForeignKey(
                name: "FK_BundleTemplateItems_ItemBundleTemplates_BundleTemplateItemBundleTemplateId",
                table: "BundleTemplateItems",
                column: "BundleTemplateItemBundleTemplateId",
                principalTable: "ItemBundleTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_BundleTemplateItems_ItemTemplates_BundleTemplateItemCatalogItemId",
                table: "BundleTemplateItems",
                column: "BundleTemplateItemCatalogItemId",
                principalTable: "ItemTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
