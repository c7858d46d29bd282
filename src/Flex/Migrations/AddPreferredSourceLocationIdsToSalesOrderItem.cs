/*
 * Entity Framework Core migration that adds a nullable text column, PreferredSourceLocationIds, to
 * the SalesOrderItems table on upgrade and removes it on rollback.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260305165805_AddPreferredSourceLocationIdsToSalesOrderItem")]
    public partial class AddPreferredSourceLocationIdsToSalesOrderItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and read back as null.
            migrationBuilder.AddColumn<string>(
                name: "PreferredSourceLocationIds",
                table: "SalesOrderItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "PreferredSourceLocationIds",
                table: "SalesOrderItems");
        }
    }
}
