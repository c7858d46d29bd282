/*
 * Adds five nullable down-payment columns to the Jobs table when the migration is applied, and
 * Down drops the same five so that rolling back returns the table to its earlier shape.
 */
#nullable disable

using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706144005_AddJobDownPayment")]
    public partial class AddJobDownPayment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable, so existing Jobs rows get null instead of needing a
            // default value. The amount is stored in a TEXT column, with precision 18 and scale 2
            // recorded for it.
            migrationBuilder.AddColumn<decimal>(
                name: "DownPaymentAmount",
                table: "Jobs",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: true);

            // Like the amount, both date columns use TEXT as their store type.
            migrationBuilder.AddColumn<DateTime>(
                name: "DownPaymentAppliedUtc",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DownPaymentDate",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DownPaymentMethod",
                table: "Jobs",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DownPaymentNote",
                table: "Jobs",
                type: "TEXT",
                maxLength: 500,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns deletes any down-payment data already saved on Jobs rows, and
            // running Up again does not bring it back.
            migrationBuilder.DropColumn(
                name: "DownPaymentAmount",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DownPaymentAppliedUtc",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DownPaymentDate",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DownPaymentMethod",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DownPaymentNote",
                table: "Jobs");
        }
    }
}
