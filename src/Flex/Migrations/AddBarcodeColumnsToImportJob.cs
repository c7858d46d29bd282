/*
 * Schema migration that adds two nullable text columns to the ImportJobs table and drops them on
 * rollback; existing rows get null in both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20260109005414_AddBarcodeColumnsToImportJob")]
    /// <inheritdoc />
    public partial class AddBarcodeColumnsToImportJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Declared without a max length, so the JSON text can be any size; nullable lets
            // existing rows stay valid with no default value.
            migrationBuilder.AddColumn<string>(
                name: "BarcodeColumnsJson",
                table: "ImportJobs",
                type: "TEXT",
                nullable: true);

            // Declared with a 200-character limit, unlike the JSON column; nullable means a job
            // may have no primary barcode column.
            migrationBuilder.AddColumn<string>(
                name: "PrimaryBarcodeColumn",
                table: "ImportJobs",
                type: "TEXT",
                maxLength: 200,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values already stored in them, so rolling back
            // loses barcode settings.
            migrationBuilder.DropColumn(
                name: "BarcodeColumnsJson",
                table: "ImportJobs");

            migrationBuilder.DropColumn(
                name: "PrimaryBarcodeColumn",
                table: "ImportJobs");
        }
    }
}
