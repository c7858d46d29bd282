/*
 * Lists and performs merges of one customer's tickets into another. GetMergeCandidatesAsync lists
 * the customer's other tickets that are not cancelled and have no finalized invoice, and gives
 * each one a BlockReason. MergeAsync runs the same GetSourceBlockReasonAsync check again inside a
 * transaction. It then re-homes the source's rows, moves actual costs and any down payment,
 * cancels and zeroes the source, and writes a note on each ticket. It saves before calling the
 * pricing service on the target, and it commits only after that call returns, so both steps share
 * one transaction on the injected context.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// A ticket that can be merged into a target.
    /// </summary>
    public class MergeCandidate
    {
        public int JobId { get; set; }
        public string JobNumber { get; set; } = "";
        public string? Description { get; set; }
        /// <summary>
        /// Holds the job's status enum rendered with ToString, not a display label.
        /// </summary>
        public string Status { get; set; } = "";
        /// <summary>
        /// Counts only items whose status isn't Cancelled; soft-deleted rows stay hidden by the
        /// context's default query filters.
        /// </summary>
        public int MaterialCount { get; set; }
        public int LaborCount { get; set; }
        public int ChargeCount { get; set; }
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// Zero when the source has no down payment recorded (null amount).
        /// </summary>
        public decimal DownPaymentAmount { get; set; }

        /// <summary>
        /// Null when mergeable; otherwise why not.
        /// </summary>
        public string? BlockReason { get; set; }
    }

    public class JobMergeResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int MovedMaterials { get; set; }
        public int MovedLabor { get; set; }
        public int MovedCharges { get; set; }
        public bool DownPaymentMoved { get; set; }
    }

    /// <summary>
    /// Combines two tickets of the same customer into one: the source's material, labor,
    /// custom charge and transfer log rows move to the target, along with its down
    /// payment, and the source is cancelled.
    ///
    /// Sources with finalized or draft invoices, recorded payments, a job-level discount,
    /// estimate options or in-flight transfers are refused rather than moved.
    /// </summary>
    public class JobMergeService : IJobMergeService
    {
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Used only once the merge's row moves are saved, to reprice the target.
        /// </summary>
        private readonly IJobPricingService _jobPricingService;
        private readonly ILogger<JobMergeService> _logger;

        public JobMergeService(
            ApplicationDbContext context,
            IJobPricingService jobPricingService,
            ILogger<JobMergeService> logger)
        {
            _context = context;
            _jobPricingService = jobPricingService;
            _logger = logger;
        }

        /// <summary>
        /// Open, uninvoiced tickets for the same customer, with merge readiness.
        /// </summary>
        public async Task<List<MergeCandidate>> GetMergeCandidatesAsync(int targetJobId, int organizationId)
        {
            var target = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == targetJobId && j.OrganizationId == organizationId);
            // A missing or cancelled target yields an empty list rather than an error.
            if (target == null || target.Status == JobStatus.Cancelled) return new List<MergeCandidate>();

            // Matches on organization and customer and excludes the target itself, so every
            // returned candidate already passes the customer and cancelled checks in
            // GetSourceBlockReasonAsync.
            var sources = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId
                            && j.CustomerId == target.CustomerId
                            && j.Id != target.Id
                            && j.Status != JobStatus.Cancelled)
                .ToListAsync();

            var result = new List<MergeCandidate>();
            foreach (var source in sources)
            {
                // Tickets with a finalized invoice are dropped from the list entirely. Tickets
                // whose only invoices are Draft or Cancelled stay listed, and a Draft one is
                // reported through BlockReason instead.
                var invoiced = await _context.Invoices.AnyAsync(i =>
                    i.JobId == source.Id && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Draft);
                if (invoiced) continue;

                result.Add(new MergeCandidate
                {
                    JobId = source.Id,
                    JobNumber = source.JobNumber,
                    Description = source.Description,
                    Status = source.Status.ToString(),
                    MaterialCount = await _context.JobItems
                        .CountAsync(ji => ji.JobId == source.Id && ji.Status != JobItemStatus.Cancelled),
                    LaborCount = await _context.LaborItems.CountAsync(l => l.JobId == source.Id),
                    ChargeCount = await _context.CustomCharges.CountAsync(c => c.JobId == source.Id),
                    TotalPrice = source.TotalPrice,
                    DownPaymentAmount = source.DownPaymentAmount ?? 0m,
                    BlockReason = await GetSourceBlockReasonAsync(source, target)
                });
            }
            return result;
        }

        /// <summary>
        /// Why this source can't be merged (null = mergeable). Evaluated against the
        /// target too — two tickets that each hold a down payment, or where either has
        /// estimate options, can't be combined by a straight move.
        /// </summary>
        private async Task<string?> GetSourceBlockReasonAsync(Job source, Job target)
        {
            // These first two checks matter for MergeAsync, where the source is loaded by id alone
            // and can belong to another customer or be cancelled.
            if (source.CustomerId != target.CustomerId)
                return "Tickets belong to different customers.";

            if (source.Status == JobStatus.Cancelled)
                return "The source ticket is cancelled.";

            // Order sets which reason the user sees. A ticket with both a finalized invoice and a
            // discount reports only the invoice.
            if (await _context.Invoices.AnyAsync(i =>
                i.JobId == source.Id && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Draft))
                return $"Ticket {source.JobNumber} has finalized invoices — merge is only possible before invoicing (void them first).";

            if (await _context.Invoices.AnyAsync(i =>
                i.JobId == source.Id && i.Status == InvoiceStatus.Draft))
                return "Delete its draft invoice first — drafts regenerate from the ticket and block merging.";

            // Compares the stored payment status as text, so only the exact values "Paid" and
            // "Partial" block.
            if (source.PaymentStatus is "Paid" or "Partial")
                return $"Ticket {source.JobNumber} has recorded payments.";

            if (source.DiscountPercent > 0 || source.DiscountAmount > 0)
                return "Remove its job-level discount first (or apply the discount on this ticket instead after merging).";

            // Options on either ticket block the merge, so a source can be mergeable into one
            // target and blocked against another.
            if (source.HasMultipleOptions
                || await _context.JobEstimateOptions.AnyAsync(o => o.JobId == source.Id)
                || target.HasMultipleOptions
                || await _context.JobEstimateOptions.AnyAsync(o => o.JobId == target.Id))
                return "Estimate options are involved — merge doesn't support them.";

            // Any transfer status other than Cancelled, Failed or Completed counts as in flight.
            if (await _context.LocationTransferLogs.AnyAsync(t =>
                t.JobId == source.Id
                && t.Status != TransferStatus.Cancelled && t.Status != TransferStatus.Failed && t.Status != TransferStatus.Completed))
                return "Complete or cancel its in-flight transfers first.";

            var sourceHasDownPayment = (source.DownPaymentAmount ?? 0m) > 0;
            // The target counts as holding a down payment even at zero amount when one has already
            // been applied to an invoice.
            var targetHasDownPayment = (target.DownPaymentAmount ?? 0m) > 0 || target.DownPaymentAppliedUtc != null;
            if (sourceHasDownPayment && targetHasDownPayment)
                return "Both tickets have a down payment and a ticket can only hold one — remove the down payment from this ticket first, then re-record that money as a payment after merging.";

            // Reached only when the target holds none, so this refuses a source whose money is
            // already consumed by an invoice.
            if (sourceHasDownPayment && source.DownPaymentAppliedUtc != null)
                return "Its down payment was already applied to an invoice.";

            return null;
        }

        public async Task<JobMergeResult> MergeAsync(int targetJobId, int sourceJobId, int organizationId,
            string userEmail, string userName)
        {
            // Uses Serializable isolation on PostgreSQL and the provider's default elsewhere.
            // Every early return below leaves without committing, so disposing the transaction
            // rolls it back.
            await using var tx = _context.Database.IsNpgsql()
                ? await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable)
                : await _context.Database.BeginTransactionAsync();

            // Both lookups are scoped to the organization, so a job id from another organization
            // reads as "Job not found."
            var target = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == targetJobId && j.OrganizationId == organizationId);
            var source = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == sourceJobId && j.OrganizationId == organizationId);
            if (target == null || source == null)
                return new JobMergeResult { Success = false, Message = "Job not found." };
            if (target.Id == source.Id)
                return new JobMergeResult { Success = false, Message = "A ticket can't merge into itself." };
            if (target.Status == JobStatus.Cancelled)
                return new JobMergeResult { Success = false, Message = "Cannot merge into a cancelled ticket." };

            // The block check is repeated here because state may have changed since the candidates
            // list was shown.
            var block = await GetSourceBlockReasonAsync(source, target);
            if (block != null)
                return new JobMergeResult { Success = false, Message = block };

            // Move the rows — including soft-deleted ones, which must travel with the
            // record rather than being silently left stranded on a cancelled ticket.
            var items = await _context.JobItems.IgnoreQueryFilters()
                .Where(ji => ji.JobId == source.Id && ji.Job.OrganizationId == source.OrganizationId).ToListAsync();
            // Labor and charge rows are loaded the same way as items: query filters are bypassed
            // and rows are matched on both job and organization.
            var labor = await _context.LaborItems.IgnoreQueryFilters()
                .Where(l => l.JobId == source.Id && l.Job.OrganizationId == source.OrganizationId).ToListAsync();
            var charges = await _context.CustomCharges.IgnoreQueryFilters()
                .Where(c => c.JobId == source.Id && c.Job.OrganizationId == source.OrganizationId).ToListAsync();
            // Transfer logs are loaded through the default query filters and matched on job id
            // only.
            var transferLogs = await _context.LocationTransferLogs.Where(t => t.JobId == source.Id).ToListAsync();

            // Children take the target's sync identity when it has one.
            Guid? targetSyncId = target.SyncId != Guid.Empty ? target.SyncId : (Guid?)null;

            // Each moved row gets the target's id, and JobSyncId becomes null when the target's
            // SyncId is empty. The same rule is applied to the four row kinds that follow.
            foreach (var item in items)
            {
                item.JobId = target.Id;
                item.JobSyncId = targetSyncId;
            }
            foreach (var line in labor)
            {
                line.JobId = target.Id;
                line.JobSyncId = targetSyncId;
            }
            foreach (var charge in charges)
            {
                charge.JobId = target.Id;
                charge.JobSyncId = targetSyncId;
            }
            foreach (var log in transferLogs)
            {
                log.JobId = target.Id;
                log.JobSyncId = targetSyncId;
            }

            // Actual costs move with the work.
            target.ActualMaterialCost += source.ActualMaterialCost;
            // Costs are added to the target and zeroed on the source, so they are counted once.
            // For example, a target at 100 and a source at 40 become 140 and 0.
            target.ActualLaborCost += source.ActualLaborCost;
            source.ActualMaterialCost = 0;
            source.ActualLaborCost = 0;

            // Down payment: only one ticket may hold one — with both present we refused
            // above. Move it over (the target had none) so it can be applied there later.
            var dpMoved = false;
            // The block check guarantees the target holds no down payment here, so the source's
            // fields are copied over rather than added.
            if ((source.DownPaymentAmount ?? 0) > 0)
            {
                target.DownPaymentAmount = source.DownPaymentAmount;
                target.DownPaymentDate = source.DownPaymentDate;
                target.DownPaymentMethod = source.DownPaymentMethod;
                // An empty source note becomes "Transferred from J-12 on merge". A note "Cash"
                // becomes "Cash (transferred from J-12 on merge)".
                target.DownPaymentNote = string.IsNullOrWhiteSpace(source.DownPaymentNote)
                    ? $"Transferred from {source.JobNumber} on merge"
                    : $"{source.DownPaymentNote} (transferred from {source.JobNumber} on merge)";
                // Clearing the source's fields keeps the money recorded on only one ticket.
                source.DownPaymentAmount = null;
                source.DownPaymentDate = null;
                source.DownPaymentMethod = null;
                source.DownPaymentNote = null;
                dpMoved = true;
            }

            // Source's own totals reset to reflect that its work now belongs to the target.
            // Count only the rows that actually move — the IgnoreQueryFilters load above also
            // carries soft-deleted ones, which re-home quietly but don't belong in a message
            // claiming "N material, N labor, N charges" moved.
            var liveMaterials = items.Count(ji => !ji.IsDeleted && ji.Status != JobItemStatus.Cancelled);
            // Materials also exclude Cancelled items, while labor and charges exclude only
            // soft-deleted rows. For example, five loaded items with one deleted and one cancelled
            // count as 3.
            var liveLabor = labor.Count(l => !l.IsDeleted);
            var liveCharges = charges.Count(c => !c.IsDeleted);

            // The source's status definition and sync id are cleared together with the status, so
            // no custom status remains attached to the cancelled ticket.
            source.Status = JobStatus.Cancelled;
            source.JobStatusDefinitionId = null;
            source.JobStatusDefinitionSyncId = null;
            source.ModifiedBy = userEmail;
            source.ModifiedDate = DateTime.UtcNow;
            // Zeroes the source's price and cost totals, because its lines now belong to the
            // target.
            source.MaterialPrice = 0;
            source.EstimatedMaterialCost = 0;
            source.LaborPrice = 0;
            source.CustomChargesTotal = 0;

            // The target is stamped as modified even when only rows moved onto it.
            target.ModifiedBy = userEmail;
            target.ModifiedDate = DateTime.UtcNow;

            // Produces text such as "3 material, 2 labor, 0 charge line(s)". When money moved, the
            // current culture's currency format is appended, as in " and a $50.00 down payment".
            var summary = $"{liveMaterials} material, {liveLabor} labor, {liveCharges} charge line(s)" +
                          (dpMoved ? $" and a {target.DownPaymentAmount:C} down payment" : "");

            // One note goes on each ticket so that either history explains the merge.
            _context.JobUpdates.Add(new JobUpdate
            {
                JobId = target.Id,
                UpdateType = JobUpdateType.GeneralNote,
                Description = $"Merged {summary} from ticket {source.JobNumber}",
                CreatedDate = DateTime.UtcNow,
                CreatedBy = userEmail,
                CreatedByName = userName
            });
            // The source's note names the target and states that the source was cancelled.
            _context.JobUpdates.Add(new JobUpdate
            {
                JobId = source.Id,
                UpdateType = JobUpdateType.GeneralNote,
                Description = $"Ticket merged into {target.JobNumber} ({summary}) and cancelled",
                CreatedDate = DateTime.UtcNow,
                CreatedBy = userEmail,
                CreatedByName = userName
            });

            // Saving first writes the moved rows and notes inside the open transaction before the
            // pricing call.
            await _context.SaveChangesAsync();

            // Reprice the target with its combined lines.
            await _jobPricingService.RepriceJobAsync(target.Id);

            // Committing only after repricing means a failure there leaves neither the moves nor
            // the cancellation in place.
            await tx.CommitAsync();
            _logger.LogInformation("Job merge: {Source} -> {Target} ({Summary}) by {User}",
                source.JobNumber, target.JobNumber, summary, userEmail);

            // The counts reported are the live counts, so soft-deleted rows that moved are not
            // included.
            return new JobMergeResult
            {
                Success = true,
                Message = $"Merged {summary} from {source.JobNumber} into {target.JobNumber}. {source.JobNumber} was cancelled.",
                MovedMaterials = liveMaterials,
                MovedLabor = liveLabor,
                MovedCharges = liveCharges,
                DownPaymentMoved = dpMoved
            };
        }
    }
}
