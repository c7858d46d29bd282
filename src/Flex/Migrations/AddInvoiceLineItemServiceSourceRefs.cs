/*
 * Entity Framework Core migration that adds two nullable text columns, CustomChargeSyncId and
 * LaborItemSyncId, to InvoiceLineItems on Up and drops them again on Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260823233222_AddInvoiceLineItemServiceSourceRefs")]
    public partial class AddInvoiceLineItemServiceSourceRefs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing line-item rows need no default value when it is
            // added and simply hold null.
            migrationBuilder.AddColumn<string>(
                name: "CustomChargeSyncId",
                table: "InvoiceLineItems",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LaborItemSyncId",
                table: "InvoiceLineItems",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values written to them since Up ran.
            migrationBuilder.DropColumn(
                name: "CustomChargeSyncId",
                table: "InvoiceLineItems");

            migrationBuilder.DropColumn(
                name: "LaborItemSyncId",
                table: "InvoiceLineItems");
        }
    }
}
