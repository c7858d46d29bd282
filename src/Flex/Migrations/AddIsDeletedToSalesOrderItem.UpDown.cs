/*
 * Adds a required boolean IsDeleted column to the SalesOrderItems table, and Down removes it again
 * when the migration is reverted.
 */
#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260304215347_AddIsDeletedToSalesOrderItem")]
    public partial class AddIsDeletedToSalesOrderItem : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The default of false fills every existing row, which lets a non-nullable column be
            // added to a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "SalesOrderItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the stored flags, so reverting and then reapplying
            // leaves every row false.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "SalesOrderItems");
        }
    }
}
