using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251208174249_AddFulfillmentStatusToSalesOrder")]
    public partial class AddFulfillmentStatusToSalesOrder : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add FulfillmentStatus column to SalesOrders table
            migrationBuilder.AddColumn<string>(
                name: "FulfillmentStatus",
                table: "SalesOrders",
                type: "TEXT",
                maxLength: 50,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FulfillmentStatus",
                table: "SalesOrders");
        }
    }
}
