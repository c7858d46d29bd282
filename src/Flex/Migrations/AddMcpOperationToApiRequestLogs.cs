/*
 * An Entity Framework Core migration that adds two optional text columns, McpMethod and McpTool,
 * to ApiRequestLogs, plus a composite index on OrganizationId and Id; Down reverses these steps in
 * the opposite order.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260923052156_AddMcpOperationToApiRequestLogs")]
    public partial class AddMcpOperationToApiRequestLogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows that exist before this migration keep a null
            // McpMethod and need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "McpMethod",
                table: "ApiRequestLogs",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "McpTool",
                table: "ApiRequestLogs",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            // OrganizationId leads the key, so lookups by organization can also filter or sort on
            // Id from the index.
            migrationBuilder.CreateIndex(
                name: "IX_ApiRequestLogs_OrganizationId_Id",
                table: "ApiRequestLogs",
                columns: new[] { "OrganizationId", "Id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by removing the index before the columns.
            migrationBuilder.DropIndex(
                name: "IX_ApiRequestLogs_OrganizationId_Id",
                table: "ApiRequestLogs");

            migrationBuilder.DropColumn(
                name: "McpMethod",
                table: "ApiRequestLogs");

            migrationBuilder.DropColumn(
                name: "McpTool",
                table: "ApiRequestLogs");
        }
    }
}
