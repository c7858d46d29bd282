/*
 * Adds eleven payment-related columns to the OrganizationSettings table, and removes them again on
 * rollback. Up runs when the migration is applied and Down when it is reverted. Each column added
 * in Up has a matching DropColumn in Down, so a change to one list needs the same change in the
 * other. The INTEGER and TEXT store types are those the SQLite provider uses: bool and int are
 * stored as INTEGER, decimal and string as TEXT.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Flex.Data.ApplicationDbContext))]
    [Migration("20251014165411_AddSquarePaymentSupport")]
    public class AddSquarePaymentSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable columns need a default so rows that already exist get a value. Every
            // existing organization gets false, stored as 0, for each bool flag added here.
            migrationBuilder.AddColumn<bool>(
                name: "AllowPartialPayments",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows get NULL rather than a percentage. The decimal is stored
            // as TEXT, so ordering or comparing this column in raw SQL works on text, not on
            // numbers.
            migrationBuilder.AddColumn<decimal>(
                name: "DefaultDepositPercentage",
                table: "OrganizationSettings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "PaymentProcessingEnabled",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing rows are filled with 0, so 0 must stay a valid value for the code that
            // reads this column.
            migrationBuilder.AddColumn<int>(
                name: "PaymentProcessor",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "PaymentReceiptEmailTemplate",
                table: "OrganizationSettings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "RequireDepositOnOrders",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "SendPaymentReceipts",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The length limit is recorded in the model, but SQLite does not enforce it on a TEXT
            // column.
            migrationBuilder.AddColumn<string>(
                name: "SquareAccessToken",
                table: "OrganizationSettings",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SquareApplicationId",
                table: "OrganizationSettings",
                type: "TEXT",
                maxLength: 200,
                nullable: true);

            // Like PaymentProcessor, existing rows start at 0, so 0 must stay a valid value here
            // too.
            migrationBuilder.AddColumn<int>(
                name: "SquareEnvironment",
                table: "OrganizationSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "SquareLocationId",
                table: "OrganizationSettings",
                type: "TEXT",
                maxLength: 200,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops these columns together with any values stored in them, so settings
            // saved after Up ran are lost.
            migrationBuilder.DropColumn(
                name: "AllowPartialPayments",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "DefaultDepositPercentage",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "PaymentProcessingEnabled",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "PaymentProcessor",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "PaymentReceiptEmailTemplate",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "RequireDepositOnOrders",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "SendPaymentReceipts",
                table: "OrganizationSettings");

            // The credential and identifier columns are dropped like the others, and their stored
            // strings cannot be recovered after rollback.
            migrationBuilder.DropColumn(
                name: "SquareAccessToken",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "SquareApplicationId",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "SquareEnvironment",
                table: "OrganizationSettings");

            migrationBuilder.DropColumn(
                name: "SquareLocationId",
                table: "OrganizationSettings");
        }
    }
}
