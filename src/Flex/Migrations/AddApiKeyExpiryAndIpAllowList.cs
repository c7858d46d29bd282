/*
 * Entity Framework Core migration: Up adds three nullable columns, AuthFailure to ApiRequestLogs
 * and AllowedIpRanges and ExpiresUtc to ApiKeys, and Down drops the same three so the schema
 * returns to its earlier shape.
 */
#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260923053459_AddApiKeyExpiryAndIpAllowList")]
    public partial class AddApiKeyExpiryAndIpAllowList : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows get null and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "AuthFailure",
                table: "ApiRequestLogs",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            // Capped at 2000 characters and held in a single text column.
            migrationBuilder.AddColumn<string>(
                name: "AllowedIpRanges",
                table: "ApiKeys",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            // The DateTime is declared with column type TEXT, so it is stored as text.
            migrationBuilder.AddColumn<System.DateTime>(
                name: "ExpiresUtc",
                table: "ApiKeys",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any data already written to these columns.
            migrationBuilder.DropColumn(
                name: "AuthFailure",
                table: "ApiRequestLogs");

            migrationBuilder.DropColumn(
                name: "AllowedIpRanges",
                table: "ApiKeys");

            migrationBuilder.DropColumn(
                name: "ExpiresUtc",
                table: "ApiKeys");
        }
    }
}
