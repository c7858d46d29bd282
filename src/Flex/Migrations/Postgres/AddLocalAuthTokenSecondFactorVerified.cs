/*
 * Entity Framework Core migration for PostgreSQL that adds a required boolean SecondFactorVerified
 * column to LocalAuthTokens in Up and removes it in Down.
 */
using Flex;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Flex.Migrations.Postgres
{
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260924151505_AddLocalAuthTokenSecondFactorVerified")]
    public partial class AddLocalAuthTokenSecondFactorVerified : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills rows that already exist, so the NOT NULL column can be added
            // to a table that holds tokens.
            migrationBuilder.AddColumn<bool>(
                name: "SecondFactorVerified",
                table: "LocalAuthTokens",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the stored flags, so running Up again resets every row
            // to false.
            migrationBuilder.DropColumn(
                name: "SecondFactorVerified",
                table: "LocalAuthTokens");
        }
    }
}
