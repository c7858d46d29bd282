/*
 * Adds a nullable PaymentStatus text column (up to 50 characters) to Jobs and backfills it in a
 * fixed order. Each later update only touches rows still NULL, so an earlier assignment wins over
 * a later one. Jobs with Status 6 become Paid first, then the rest are classified from their
 * unconsolidated invoices.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Flex.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20251203203020_AddPaymentStatusToJob")]
    public partial class AddPaymentStatusToJob : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column starts nullable so existing rows can be added first; NULL then marks rows
            // the backfill has not yet reached. Per job, only invoices with no
            // ConsolidatedIntoInvoiceId are summed. Owed is Subtotal plus Subtotal*TaxRate/100:
            // subtotal 100 at TaxRate 8 owes 108. Paid 108 gives Paid, paid 50 gives Partial, paid
            // 0 or no invoices gives Unpaid.
            migrationBuilder.AddColumn<string>(
                name: "PaymentStatus",
                table: "Jobs",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // Migrate existing data: Set PaymentStatus based on existing Status and Invoice payment status
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Paid'
                WHERE Status = 6
            ");

            // For remaining jobs, check if they're paid via invoices
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Paid'
                WHERE PaymentStatus IS NULL
                AND Id IN (
                    SELECT DISTINCT j.Id
                    FROM Jobs j
                    INNER JOIN Invoices i ON i.JobId = j.Id
                    WHERE i.ConsolidatedIntoInvoiceId IS NULL
                    GROUP BY j.Id
                    HAVING SUM(i.AmountPaid) >= SUM(i.Subtotal + (i.Subtotal * i.TaxRate / 100))
                )
            ");

            // Set partial payment status
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Partial'
                WHERE PaymentStatus IS NULL
                AND Id IN (
                    SELECT DISTINCT j.Id
                    FROM Jobs j
                    INNER JOIN Invoices i ON i.JobId = j.Id
                    WHERE i.ConsolidatedIntoInvoiceId IS NULL
                    GROUP BY j.Id
                    HAVING SUM(i.AmountPaid) > 0
                    AND SUM(i.AmountPaid) < SUM(i.Subtotal + (i.Subtotal * i.TaxRate / 100))
                )
            ");

            // Set others to Unpaid
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Unpaid'
                WHERE PaymentStatus IS NULL
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the backfilled values. Running Up again recomputes them
            // from whatever data exists at that time.
            migrationBuilder.DropColumn(
                name: "PaymentStatus",
                table: "Jobs");
        }
    }
}
