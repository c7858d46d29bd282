/*
 * Extends the ItemTemplates table with two non-null boolean flags, a nullable self-referencing
 * ParentTemplateId and a nullable text ParentTemplateSyncId. Up adds the columns, then indexes
 * ParentTemplateId and makes it a foreign key to ItemTemplates.Id. Down undoes these in reverse
 * order, removing the key and index before the columns they depend on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260703234942_AddMiscAndParentTemplateFlags")]
    public partial class AddMiscAndParentTemplateFlags : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of false is what fills every existing row
            // when the column is added; the boolean is stored in an INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "IsMiscItem",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsParentTemplate",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable so that existing rows, and templates without a parent, hold null instead of
            // pointing at a row.
            migrationBuilder.AddColumn<int>(
                name: "ParentTemplateId",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: true);

            // Plain text with no index or constraint, so nothing in the database ties this value
            // to any other row.
            migrationBuilder.AddColumn<string>(
                name: "ParentTemplateSyncId",
                table: "ItemTemplates",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplate_ParentTemplateId",
                table: "ItemTemplates",
                column: "ParentTemplateId");

            // SetNull means deleting a parent template clears ParentTemplateId on its children
            // instead of deleting them or blocking the delete.
            migrationBuilder.AddForeignKey(
                name: "FK_ItemTemplates_ItemTemplates_ParentTemplateId",
                table: "ItemTemplates",
                column: "ParentTemplateId",
                principalTable: "ItemTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must run before the column drops below, since both the key and the index reference
            // ParentTemplateId.
            migrationBuilder.DropForeignKey(
                name: "FK_ItemTemplates_ItemTemplates_ParentTemplateId",
                table: "ItemTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplate_ParentTemplateId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "IsMiscItem",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "IsParentTemplate",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ParentTemplateId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ParentTemplateSyncId",
                table: "ItemTemplates");
        }
    }
}
