/*
 * Moves unpaid, past-due invoices and the jobs they bill into the Outstanding status, either in
 * bulk for one organization or for a single job or invoice. All three methods read and change
 * entities through the one injected context, so changes are only persisted when SaveChangesAsync
 * runs, and each method calls it at most once, after its changes are made. Dates are compared
 * against the local date with no time part, so an invoice due on a given day only counts as past
 * due from the next day on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    public class OutstandingStatusService : IOutstandingStatusService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<OutstandingStatusService> _logger;

        public OutstandingStatusService(
            ApplicationDbContext context,
            ILogger<OutstandingStatusService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Runs two passes for one organization: past-due invoices first, then jobs still Invoiced
        /// more than 30 days after completion. One save at the end persists both.
        /// </summary>
        public async Task UpdateOutstandingStatusesAsync(int organizationId)
        {
            var today = DateTime.Today;

            // Find all Invoices that are past due and still awaiting payment.
            var pastDueInvoices = await _context.Invoices
                .Where(i => i.OrganizationId == organizationId &&
                            i.DueDate < today &&
                            (i.Status == InvoiceStatus.Sent ||
                             i.Status == InvoiceStatus.Viewed ||
                             i.Status == InvoiceStatus.Overdue))
                .ToListAsync();

            // Each past-due invoice becomes Outstanding. Its linked job follows only if that job
            // is still Invoiced; jobs in any other state are left alone.
            foreach (var invoice in pastDueInvoices)
            {
                invoice.Status = InvoiceStatus.Outstanding;
                _logger.LogInformation("Invoice {InvoiceNumber} marked as Outstanding (Due: {DueDate:yyyy-MM-dd})",
                    invoice.InvoiceNumber, invoice.DueDate);

                if (invoice.JobId.HasValue)
                {
                    // FindAsync returns an already tracked job without a new query. A job billed
                    // by several past-due invoices is therefore the same instance each time, and
                    // after its first change it no longer matches the Invoiced check.
                    var job = await _context.Jobs.FindAsync(invoice.JobId.Value);
                    if (job != null && job.Status == JobStatus.Invoiced)
                    {
                        job.Status = JobStatus.Outstanding;
                        _logger.LogInformation("Job {JobNumber} marked as Outstanding due to past due invoice", job.JobNumber);
                    }
                }
            }

            // Jobs completed 30+ days ago that are still Invoiced should be Outstanding
            var pastDueJobs = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId &&
                           j.Status == JobStatus.Invoiced &&
                           j.CompletedDate.HasValue &&
                           j.CompletedDate.Value.AddDays(30) < today)
                .ToListAsync();

            // The query above filtered on stored values, since nothing has been saved yet, so a
            // job already set in the first loop can be returned again; setting it once more
            // changes nothing. Completed on day 0, AddDays(30) is day 30, which is not before day
            // 30, so the job turns Outstanding from day 31.
            foreach (var job in pastDueJobs)
            {
                job.Status = JobStatus.Outstanding;
                _logger.LogInformation("Job {JobNumber} marked as Outstanding (Completed: {CompletedDate:yyyy-MM-dd})",
                    job.JobNumber, job.CompletedDate);
            }

            // Skips both the save and the summary log when neither query found anything.
            if (pastDueInvoices.Any() || pastDueJobs.Any())
            {
                await _context.SaveChangesAsync();
                _logger.LogInformation("Org {Org}: updated {Inv} invoices and {Jobs} jobs to Outstanding status",
                    organizationId, pastDueInvoices.Count, pastDueJobs.Count);
            }
        }

        /// <summary>
        /// Applies the same two rules as the bulk pass to one job: a past-due unpaid invoice first,
        /// then the 30-day completion rule.
        /// </summary>
        public async Task CheckAndUpdateJobStatusAsync(int jobId)
        {
            var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) return;

            var today = DateTime.Today;
            var invoices = await _context.Invoices
                .Where(i => i.JobId == jobId)
                .ToListAsync();

            // Any invoice not Paid or Cancelled counts here, whatever its status. That is a wider
            // set than the Sent/Viewed/Overdue statuses checked by the other methods.
            var hasPastDueUnpaidInvoice = invoices.Any(i =>
                i.DueDate < today &&
                i.Status != InvoiceStatus.Paid &&
                i.Status != InvoiceStatus.Cancelled);

            if (hasPastDueUnpaidInvoice && job.Status == JobStatus.Invoiced)
            {
                job.Status = JobStatus.Outstanding;
                await _context.SaveChangesAsync();
                _logger.LogInformation("Job {JobNumber} marked as Outstanding due to past due invoice", job.JobNumber);
                // Returning here skips the completion check, which could no longer match because
                // the job is no longer Invoiced.
                return;
            }

            if (job.Status == JobStatus.Invoiced && job.CompletedDate.HasValue)
            {
                if (job.CompletedDate.Value.AddDays(30) < today)
                {
                    job.Status = JobStatus.Outstanding;
                    await _context.SaveChangesAsync();
                    _logger.LogInformation("Job {JobNumber} marked as Outstanding (30+ days since completion)", job.JobNumber);
                }
            }
        }

        public async Task CheckAndUpdateInvoiceStatusAsync(int invoiceId)
        {
            // Include loads the job together with the invoice, so both status changes go out in
            // the single save below.
            var invoice = await _context.Invoices
                .Include(i => i.Job)
                .FirstOrDefaultAsync(i => i.Id == invoiceId);

            if (invoice == null) return;

            var today = DateTime.Today;

            // Invoices that are Outstanding, Paid or in any other state are left untouched, and
            // nothing is saved or logged for them.
            if (invoice.DueDate < today && (invoice.Status == InvoiceStatus.Sent ||
                                             invoice.Status == InvoiceStatus.Viewed ||
                                             invoice.Status == InvoiceStatus.Overdue))
            {
                invoice.Status = InvoiceStatus.Outstanding;

                if (invoice.Job != null && invoice.Job.Status == JobStatus.Invoiced)
                {
                    invoice.Job.Status = JobStatus.Outstanding;
                }

                await _context.SaveChangesAsync();
                _logger.LogInformation("Invoice {InvoiceNumber} marked as Outstanding (Due: {DueDate:yyyy-MM-dd})",
                    invoice.InvoiceNumber, invoice.DueDate);
            }
        }
    }
}
