/*
 * Adds a required boolean CounterSalesMode column to OrganizationSettings, which Entity Framework
 * Core applies through Up and reverts through Down.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260729215802_AddCounterSalesModeToOrganizationSettings")]
    public partial class AddCounterSalesModeToOrganizationSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stored as INTEGER and non-nullable, so existing rows are filled with the default,
            // true.
            migrationBuilder.AddColumn<bool>(
                name: "CounterSalesMode",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the stored values; applying Up again resets every row to true.
            migrationBuilder.DropColumn(
                name: "CounterSalesMode",
                table: "OrganizationSettings");
        }
    }
}
