/*
 * An Entity Framework Core migration that adds an optional ResponseLocation text column to
 * Core.ApiIdempotencyRecords on Up and drops it again on Down.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260905213928_AddApiIdempotencyResponseLocation")]
public partial class AddApiIdempotencyResponseLocation : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable so existing rows stay valid without a value; the explicit store type and
        // maxLength both cap it at 2048 characters.
        migrationBuilder.AddColumn<string>(
            name: "ResponseLocation",
            schema: "Core",
            table: "ApiIdempotencyRecords",
            type: "character varying(2048)",
            maxLength: 2048,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored ResponseLocation value.
        migrationBuilder.DropColumn(
            name: "ResponseLocation",
            schema: "Core",
            table: "ApiIdempotencyRecords");
    }
}
