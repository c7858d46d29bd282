/*
 * Adds a column named ResponseLocation to the idempotency records table and removes it again when
 * the migration is rolled back.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260905213928_AddApiIdempotencyResponseLocation")]
    public partial class AddApiIdempotencyResponseLocation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value and simply read as null after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "ResponseLocation",
                table: "ApiIdempotencyRecords",
                type: "TEXT",
                maxLength: 2048,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored values; running Up again recreates the column
            // empty.
            migrationBuilder.DropColumn(
                name: "ResponseLocation",
                table: "ApiIdempotencyRecords");
        }
    }
}
