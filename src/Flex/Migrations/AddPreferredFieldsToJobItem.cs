/*
 * Adds four nullable TEXT columns to the JobItems table when migrating up and drops the same four
 * when rolling back, so Up and Down mirror each other and a rollback discards whatever those
 * columns hold.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260227180000_AddPreferredFieldsToJobItem")]
    public partial class AddPreferredFieldsToJobItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing JobItems row gets NULL here and the
            // column is added without rewriting or rejecting current data.
            migrationBuilder.AddColumn<string>(
                name: "PreferredSourceLocationIds",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PreferredSourceLocationSyncIds",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            // Each column is added by its own call, and these names must match the ones Down
            // drops, or a rollback would leave a column behind.
            migrationBuilder.AddColumn<string>(
                name: "PreferredItemIds",
                table: "JobItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PreferredItemSyncIds",
                table: "JobItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping loses the stored values for good; migrating up again restores the column,
            // but every row comes back NULL.
            migrationBuilder.DropColumn(
                name: "PreferredSourceLocationIds",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "PreferredSourceLocationSyncIds",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "PreferredItemIds",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "PreferredItemSyncIds",
                table: "JobItems");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
