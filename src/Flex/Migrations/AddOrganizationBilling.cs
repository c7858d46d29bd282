/*
 * Extends the Organizations table with billing data through an Entity Framework Core migration
 * bound to ApplicationDbContext. Up adds eight columns, and Down drops the same eight, so rolling
 * back returns the table to its earlier shape. Migrations run in order by the timestamp in the
 * migration id, so this one applies after any migrations with earlier ids.
 */
using System;
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260910104237_AddOrganizationBilling")]
    public partial class AddOrganizationBilling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The nullable text columns leave existing organization rows with null, so code
            // reading them must handle missing billing details.
            migrationBuilder.AddColumn<string>(
                name: "BillingCustomerId",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BillingEmail",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BillingProvider",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            // A non-nullable column needs a value for rows that already exist, so each current
            // organization gets status 0 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "BillingStatus",
                table: "Organizations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "BillingSubscriptionId",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            // Existing organizations get 3 in this column. Inserts that omit the column also get 3
            // from the column default.
            migrationBuilder.AddColumn<int>(
                name: "IncludedSeats",
                table: "Organizations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 3);

            // DateTime values are stored in a TEXT column. Because the column is nullable,
            // existing rows start with no timestamp.
            migrationBuilder.AddColumn<DateTime>(
                name: "PastDueSinceUtc",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "TrialEndsUtc",
                table: "Organizations",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any billing data they hold, so a rollback cannot be
            // undone by re-running Up.
            migrationBuilder.DropColumn(
                name: "BillingCustomerId",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "BillingEmail",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "BillingProvider",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "BillingStatus",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "BillingSubscriptionId",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "IncludedSeats",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "PastDueSinceUtc",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "TrialEndsUtc",
                table: "Organizations");
        }
    }
}
