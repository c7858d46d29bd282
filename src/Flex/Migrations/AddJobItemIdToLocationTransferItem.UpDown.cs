/*
 * Entity Framework Core migration that links location transfer items to job items through a
 * nullable key column, adds a nullable text column beside it, and can undo both. Up adds the
 * columns, then the index and foreign key that use JobItemId; Down removes them in reverse order
 * so nothing is dropped while something still depends on it.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260228193732_AddJobItemIdToLocationTransferItem")]
    public partial class AddJobItemIdToLocationTransferItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "JobItemId",
                table: "LocationTransferItems",
                type: "INTEGER",
                nullable: true);

            // No index or constraint covers this column, so nothing ties its value to the linked
            // job item.
            migrationBuilder.AddColumn<string>(
                name: "JobItemSyncId",
                table: "LocationTransferItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_JobItemId",
                table: "LocationTransferItems",
                column: "JobItemId");

            // With NoAction the database leaves referencing rows unchanged, so deleting a job item
            // that is still referenced fails.
            migrationBuilder.AddForeignKey(
                name: "FK_LocationTransferItems_JobItems_JobItemId",
                table: "LocationTransferItems",
                column: "JobItemId",
                principalTable: "JobItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because this constraint depends on the JobItemId column removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferItems_JobItems_JobItemId",
                table: "LocationTransferItems");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_JobItemId",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "JobItemId",
                table: "LocationTransferItems");

            // Any values stored in these columns are lost.
            migrationBuilder.DropColumn(
                name: "JobItemSyncId",
                table: "LocationTransferItems");
        }
    }
}
