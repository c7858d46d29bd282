/*
 * Adds a nullable integer column to CalculationPropertyReferences that links each row to an
 * ItemTemplateProperties row by Id, indexes that column and enforces the link with a foreign key.
 * Down removes the same three pieces in the reverse order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251027201744_AddReferencedTemplatePropertyIdToCalculationPropertyReferences")]
    public partial class AddReferencedTemplatePropertyIdToCalculationPropertyReferences : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist need no value and hold NULL after the upgrade.
            migrationBuilder.AddColumn<int>(
                name: "ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_CalculationPropertyReferences_ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences",
                column: "ReferencedTemplatePropertyId");

            // The column must exist before this step. No onDelete argument is passed, so the
            // builder's default referential action applies.
            migrationBuilder.AddForeignKey(
                name: "FK_CalculationPropertyReferences_ItemTemplateProperties_ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences",
                column: "ReferencedTemplatePropertyId",
                principalTable: "ItemTemplateProperties",
                principalColumn: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first, since it depends on the column that is dropped
            // last.
            migrationBuilder.DropForeignKey(
                name: "FK_CalculationPropertyReferences_ItemTemplateProperties_ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences");

            migrationBuilder.DropIndex(
                name: "IX_CalculationPropertyReferences_ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences");

            // Dropping the column discards every reference stored in it.
            migrationBuilder.DropColumn(
                name: "ReferencedTemplatePropertyId",
                table: "CalculationPropertyReferences");
        }
    }
}
