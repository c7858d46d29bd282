/*
 * Entity Framework Core migration that adds a non-nullable boolean IsDeleted column to the
 * SalesOrderItems table in Up and drops it again in Down.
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

            // The default of false gives every existing row a value, which a non-nullable column
            // needs when it is added to a table that already holds rows.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "SalesOrderItems",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {

            // Dropping the column discards all stored IsDeleted values, so rolling back and then
            // reapplying sets every row back to false.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "SalesOrderItems");
        }
    }
}
