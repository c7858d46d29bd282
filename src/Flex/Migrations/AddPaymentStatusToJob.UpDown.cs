/*
 * Adds a PaymentStatus column to Jobs and backfills it in the Up step, and drops it again in Down.
 * Up runs four updates in order, and each one after the first only touches rows still NULL. So a
 * job takes the first label it matches: 'Paid', then 'Partial', then 'Unpaid'.
 */
using Flex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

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
            // The column is nullable so it can be added to existing rows; NULL then marks a row as
            // not yet classified.
            migrationBuilder.AddColumn<string>(
                name: "PaymentStatus",
                table: "Jobs",
                type: "TEXT",
                maxLength: 50,
                nullable: true);

            // Rows with Status 6 are labelled first. Their invoice totals are then never checked.
            // Owed per invoice is Subtotal plus Subtotal × TaxRate / 100, so 100 at rate 8 owes
            // 108. Jobs with no unconsolidated invoices skip both invoice steps and end as
            // 'Unpaid'.
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Paid'
                WHERE Status = 6
            ");

            // Also migrate based on invoice payment status (for jobs with paid invoices but workflow status wasn't updated)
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

            // Mark jobs with partial payments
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

            // Mark all other jobs as Unpaid (default)
            migrationBuilder.Sql(@"
                UPDATE Jobs
                SET PaymentStatus = 'Unpaid'
                WHERE PaymentStatus IS NULL
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards all backfilled values, and running Up again recomputes
            // them from the current data.
            migrationBuilder.DropColumn(
                name: "PaymentStatus",
                table: "Jobs");
        }
    }
}
