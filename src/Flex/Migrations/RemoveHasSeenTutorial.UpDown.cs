/*
 * Removes the HasSeenTutorial column from the AspNetUsers table when this migration is applied,
 * and adds it back when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260210160759_RemoveHasSeenTutorial")]
    public partial class RemoveHasSeenTutorial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value, so rolling back cannot restore
            // which users had the flag set.
            migrationBuilder.DropColumn(
                name: "HasSeenTutorial",
                table: "AspNetUsers");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column comes back non-nullable, so the false default is needed to fill existing
            // rows, and every user then reads as not having seen the tutorial.
            migrationBuilder.AddColumn<bool>(
                name: "HasSeenTutorial",
                table: "AspNetUsers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }
    }
}
