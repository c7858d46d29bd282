/*
 * Extends the LocationTransferItems table with three nullable columns that record a scanned
 * quantity, who scanned, and when. Up adds the columns and Down drops the same three, so applying
 * and then reverting leaves the table's schema as it was.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20251114191737_AddScanningFieldsToLocationTransferItem")]
    public partial class AddScanningFieldsToLocationTransferItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are nullable, so rows already in the table get null and no default
            // value has to be supplied.
            migrationBuilder.AddColumn<int>(
                name: "OriginalScannedQuantity",
                table: "LocationTransferItems",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ScannedBy",
                table: "LocationTransferItems",
                type: "text",
                nullable: true);

            // The column types integer, text and "timestamp with time zone" are PostgreSQL type
            // names.
            migrationBuilder.AddColumn<DateTime>(
                name: "ScannedDate",
                table: "LocationTransferItems",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns also deletes any scan values stored in them, so a rollback
            // loses that data.
            migrationBuilder.DropColumn(
                name: "OriginalScannedQuantity",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ScannedBy",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "ScannedDate",
                table: "LocationTransferItems");
        }
    }
}
