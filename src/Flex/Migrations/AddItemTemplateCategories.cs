/*
 * Turns the template-to-category relation into a many-to-many link while keeping the single
 * CategoryId column on ItemTemplates. Up drops that column's foreign key, creates and indexes the
 * link table, then re-adds the key with SetNull on delete. Down undoes these steps in reverse and
 * restores NoAction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// The migration id sets where this migration runs among the others for this context.
    /// </summary>
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260105213604_AddItemTemplateCategories")]
    public class AddItemTemplateCategories : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is dropped and re-added at the end of Up so its delete rule changes while
            // CategoryId and its values stay.
            migrationBuilder.DropForeignKey(name: "FK_ItemTemplates_ItemCategories_CategoryId", table: "ItemTemplates");

            // Link table between templates and categories. Its composite key blocks duplicate pairs
            // and its foreign keys remove link rows when a template or category is deleted.
            migrationBuilder.CreateTable(
                name: "ItemTemplateCategoryAssignments",
                columns: table => new {
                    ItemTemplatesId = table.Column<int>(type: "INTEGER", nullable: false),
                    CategoriesId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table => {
                    // CategoriesId leads the composite key, so the key's index serves lookups by
                    // category but not by template.
                    table.PrimaryKey("PK_ItemTemplateCategoryAssignments", x => new { x.CategoriesId, x.ItemTemplatesId });
                    table.ForeignKey(name: "FK_ItemTemplateCategoryAssignments_ItemCategories_CategoriesId", column: x => x.CategoriesId, principalTable: "ItemCategories", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(name: "FK_ItemTemplateCategoryAssignments_ItemTemplates_ItemTemplatesId", column: x => x.ItemTemplatesId, principalTable: "ItemTemplates", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
                });

            // Covers lookups and cascade deletes by template, which the category-first primary key
            // can't serve.
            migrationBuilder.CreateIndex(name: "IX_ItemTemplateCategoryAssignments_ItemTemplatesId", table: "ItemTemplateCategoryAssignments", column: "ItemTemplatesId");

            // Deleting a category now clears CategoryId on its templates instead of being refused.
            migrationBuilder.AddForeignKey(name: "FK_ItemTemplates_ItemCategories_CategoryId", table: "ItemTemplates", column: "CategoryId", principalTable: "ItemCategories", principalColumn: "Id", onDelete: ReferentialAction.SetNull, onUpdate: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(name: "FK_ItemTemplates_ItemCategories_CategoryId", table: "ItemTemplates");

            // Every link row is discarded, and none is copied back into CategoryId.
            migrationBuilder.DropTable(name: "ItemTemplateCategoryAssignments");

            // With NoAction, a category that a template still references can't be deleted while
            // foreign keys are enforced.
            migrationBuilder.AddForeignKey(name: "FK_ItemTemplates_ItemCategories_CategoryId", table: "ItemTemplates", column: "CategoryId", principalTable: "ItemCategories", principalColumn: "Id", onDelete: ReferentialAction.NoAction, onUpdate: ReferentialAction.NoAction);
        }
    }
}
