/*
 * Links item templates to import jobs in the database schema: Up adds an optional ImportJobId
 * column to ItemTemplates, indexes it and ties it to ImportJobs.Id, while Down undoes those steps
 * in reverse order.
 */
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260310021836_AddImportJobIdToItemTemplate")]
    public partial class AddImportJobIdToItemTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing template rows get null and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "ImportJobId",
                table: "ItemTemplates",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_ItemTemplates_ImportJobId",
                table: "ItemTemplates",
                column: "ImportJobId");

            // With NoAction, deleting an import job that templates still point to fails instead of
            // cascading or clearing their ImportJobId.
            migrationBuilder.AddForeignKey(
                name: "FK_ItemTemplates_ImportJobs_ImportJobId",
                table: "ItemTemplates",
                column: "ImportJobId",
                principalTable: "ImportJobs",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because it depends on the column and index dropped next.
            migrationBuilder.DropForeignKey(
                name: "FK_ItemTemplates_ImportJobs_ImportJobId",
                table: "ItemTemplates");

            migrationBuilder.DropIndex(
                name: "IX_ItemTemplates_ImportJobId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "ImportJobId",
                table: "ItemTemplates");
        }
    }
}
