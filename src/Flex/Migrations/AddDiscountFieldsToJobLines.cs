/*
 * Entity Framework Core migration that adds discount columns to the LaborItems, Jobs, JobItems and
 * CustomCharges tables, plus an IsPriceOverridden flag on JobItems. Up adds nine columns and Down
 * drops those same nine, so applying and then reverting it returns the schema to its prior shape.
 * Decimal values are declared with the TEXT column type and the flag with INTEGER.
 */
#nullable disable

using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260704154629_AddDiscountFieldsToJobLines")]
    public partial class AddDiscountFieldsToJobLines : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Per-line discount columns are non-nullable with a default of 0, so rows that already
            // exist get a zero discount instead of breaking the NOT NULL rule when the column is
            // added.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "LaborItems",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "LaborItems",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // Job-level discount columns are nullable and have no default, so existing jobs read
            // back null here rather than 0, unlike the per-line columns.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            // maxLength 500 limits the note's declared length. Like the other Jobs columns, it is
            // null for existing rows.
            migrationBuilder.AddColumn<string>(
                name: "DiscountNote",
                table: "Jobs",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "Jobs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "JobItems",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            // Existing JobItems rows start with this flag false, stored as the integer 0.
            migrationBuilder.AddColumn<bool>(
                name: "IsPriceOverridden",
                table: "JobItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // CustomCharges follows the same pattern as LaborItems: a non-nullable amount and
            // percent, each defaulting to 0.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "CustomCharges",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "CustomCharges",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop mirrors one AddColumn in Up. Any discount values or notes stored in these
            // columns are lost when the migration is reverted.
            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "LaborItems");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "LaborItems");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DiscountNote",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "IsPriceOverridden",
                table: "JobItems");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "CustomCharges");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "CustomCharges");
        }
    }
}
