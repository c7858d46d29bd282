/*
 * Adds two optional text columns, each capped at 128 characters, to the ApiRequestLogs table, plus
 * a composite index on OrganizationId then Id. Down undoes each step in reverse order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PostgresApplicationDbContext))]
    [Migration("20260923052226_AddMcpOperationToApiRequestLogs")]
    public partial class AddMcpOperationToApiRequestLogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows simply hold NULL and no default value
            // is needed. The type string and maxLength both give the 128 limit and should be
            // changed together.
            migrationBuilder.AddColumn<string>(
                name: "McpMethod",
                table: "ApiRequestLogs",
                type: "character varying(128)",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "McpTool",
                table: "ApiRequestLogs",
                type: "character varying(128)",
                maxLength: 128,
                nullable: true);

            // Column order matters: OrganizationId leads, so the index serves filters on
            // OrganizationId, optionally narrowed or ordered by Id, but not lookups on Id alone.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRequestLogs_OrganizationId_Id",
                table: "ApiRequestLogs",
                columns: new[] { "OrganizationId", "Id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ApiRequestLogs_OrganizationId_Id",
                table: "ApiRequestLogs");

            // Dropping the columns discards any values stored in them, so rolling back loses that
            // logged data.
            migrationBuilder.DropColumn(
                name: "McpMethod",
                table: "ApiRequestLogs");

            migrationBuilder.DropColumn(
                name: "McpTool",
                table: "ApiRequestLogs");
        }
    }
}

#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
