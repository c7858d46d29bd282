/*
 * An Entity Framework Core migration for PostgreSQL that adds two nullable columns to the
 * ItemTemplates table, a uuid PreferredVendorSyncId and a VendorPartNumber string of up to 100
 * characters, and removes both when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Flex.Data;
#nullable disable

namespace Flex.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class AddItemTemplatePreferredVendor : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get NULL and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "PreferredVendorSyncId",
                table: "ItemTemplates",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "VendorPartNumber",
                table: "ItemTemplates",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them since Up ran.
            migrationBuilder.DropColumn(
                name: "PreferredVendorSyncId",
                table: "ItemTemplates");

            migrationBuilder.DropColumn(
                name: "VendorPartNumber",
                table: "ItemTemplates");
        }
    }
}
