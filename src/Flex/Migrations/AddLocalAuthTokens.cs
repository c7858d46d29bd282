/*
 * Creates a SQLite table that stores one token record per user email: a refresh token GUID, an
 * access token string, and issue and expiry times. Down drops the table, and BuildTargetModel adds
 * nothing to the model snapshot.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;

#nullable disable

namespace Flex.Migrations
{
    /// <summary>
    /// Entity Framework applies migrations in order of the migration ID string, so the leading
    /// timestamp sets where this one runs.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260128000000_AddLocalAuthTokens")]
    /// <inheritdoc />
    public class AddLocalAuthTokens : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native GUID or date types, so RefreshToken, IssuedUtc and ExpiresUtc
            // are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "LocalAuthTokens",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserEmail = table.Column<string>(type: "TEXT", nullable: false),
                    RefreshToken = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccessToken = table.Column<string>(type: "TEXT", nullable: false),
                    IssuedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalAuthTokens", x => x.Id);
                });

            // Because the index is unique, inserting a second row for the same email fails, so
            // code must update the existing row rather than add another.
            migrationBuilder.CreateIndex(
                name: "IX_LocalAuthToken_UserEmail",
                table: "LocalAuthTokens",
                column: "UserEmail",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and permanently deletes every stored
            // token.
            migrationBuilder.DropTable(
                name: "LocalAuthTokens");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
