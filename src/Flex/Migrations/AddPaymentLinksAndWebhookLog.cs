/*
 * Undoes this migration's schema change: Down drops the WebhookLogs table, then removes the same
 * five payment-link and email-tracking columns from SalesOrders, Jobs and Invoices in turn. Entity
 * Framework Core calls Down when the database is rolled back past this migration, and the steps
 * run in the order written.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    public partial class AddPaymentLinksAndWebhookLog : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored webhook log row, and reapplying the
            // migration would recreate it empty.
            migrationBuilder.DropTable(
                name: "WebhookLogs");

            // Each dropped column loses its values for all SalesOrders rows, so a rollback
            // discards any stored payment links and email records.
            migrationBuilder.DropColumn(
                name: "EmailedAt",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "EmailedTo",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "PaymentLinkCreatedAt",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "PaymentLinkId",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "PaymentLinkUrl",
                table: "SalesOrders");

            // Jobs loses the same five columns, under the same names, as SalesOrders.
            migrationBuilder.DropColumn(
                name: "EmailedAt",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "EmailedTo",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "PaymentLinkCreatedAt",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "PaymentLinkId",
                table: "Jobs");

            migrationBuilder.DropColumn(
                name: "PaymentLinkUrl",
                table: "Jobs");

            // Invoices is the last table, and after its five drops all fifteen columns removed
            // here are gone.
            migrationBuilder.DropColumn(
                name: "EmailedAt",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "EmailedTo",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "PaymentLinkCreatedAt",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "PaymentLinkId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "PaymentLinkUrl",
                table: "Invoices");
        }
    }
}
