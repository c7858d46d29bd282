/*
 * Adds two nullable text columns, StockCategory and SuppliersCategory, to the ImportJobs table,
 * and removes them on rollback. Up and Down mirror each other, so applying and then reverting
 * leaves the table schema as before.
 */
#pragma warning disable CA1861
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260108231649_AddCategoryColumnFieldsToImportJob")]
    public partial class AddCategoryColumnFieldsToImportJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a table that already has rows without a
            // default value; existing jobs get null.
            migrationBuilder.AddColumn<string>(
                name: "StockCategory",
                table: "ImportJobs",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SuppliersCategory",
                table: "ImportJobs",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns deletes any category values already stored in them.
            migrationBuilder.DropColumn(
                name: "StockCategory",
                table: "ImportJobs");

            migrationBuilder.DropColumn(
                name: "SuppliersCategory",
                table: "ImportJobs");
        }
    }
}
