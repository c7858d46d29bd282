using Flex.Models;
using Flex.ViewModels.Invoices;

namespace Flex.Services
{
    /// <summary>
    /// Lifecycle operations for invoices (normal JOB invoices).
    /// Sales-order invoices are a different entity (SalesOrderInvoice); they share the
    /// numbering generator and the payment-dispatch shape but are not handled here.
    /// </summary>
    public interface IInvoiceService
    {
        /// <summary>
        /// Build the default values for the Generate Invoice modal.
        /// Counts every billable line — open (transient) AND already invoiced
        /// (OPEN/SENT/PARTIALLY_PAID) — and subtracts only invoices it can determine are
        /// VOIDED or PAID. An invoice whose status cannot be confirmed is counted, never
        /// excluded, because over-invoicing is the costly error here.
        /// ListPrice is the pre-tier-credit unit price; issuing also lays down the
        /// tier-credit negative line(s), so the confirmed total matches the job total.
        /// Issuing invoices exactly the chosen quantities of exactly the chosen lines —
        /// no implicit variation credit and no exclusion-driven tier-credit recompute.
        /// InvoiceDate defaults to today (UTC); pass a different date to backdate.
        /// </summary>
        Task<GenerateInvoiceDefaults> BuildGenerateDefaultsAsync(Job job, DateTime? invoiceDate = null);

        /// <summary>
        /// Creates a Draft invoice from a job. Wraps work in a single transaction.
        /// Adapts the legacy guard verifications preserved in the old LineItem path via
        /// per-line HasInvoice() checks rather than failing the entire request.
        /// </summary>
        Task<CreateFromJobResult> CreateFromJobAsync(int jobId, int orgId, GenerateInvoiceRequest request, string actorUserId);

        /// <summary>
        /// Creates a Draft invoice with no originating job by copying the selected
        /// lines from the given template. Assigns a
        /// NormalInvoice number and stamps the invoice's own line ids onto the copies;
        /// the template is never mutated. An empty or all-zero line list is rejected.
        /// </summary>
        Task<CreateStandaloneResult> CreateStandaloneAsync(CreateStandaloneInvoiceRequest request, int orgId, string actorUserId);

        /// <summary>
        /// Voids an invoice, releases any store credit etc. Atomic per-invoice.
        /// </summary>
        Task<InvoiceOperationResult> VoidAsync(int invoiceId, int orgId, string reason, string actorUserId);

        /// <summary>
        /// Records an offline payment (Cash/Check/Other). Card methods require either
        /// the gateway webhook or AllowOfflineCards=true.
        /// </summary>
        Task<RecordPaymentResult> RecordPaymentAsync(int invoiceId, int orgId, PaymentRequest request, string actorUserId);

        /// <summary>
        /// Flips Draft → Open and stamps DateSent. Adds a job update.
        /// </summary>
        Task<Invoice> MarkSentAsync(int invoiceId, int orgId, string actorUserId);

        // ----- Shared brick: invoiced-line accounting -----

        /// <summary>
        /// Generate Invoice: the unbilled delta = current job lines MINUS the
        /// billed line sets, with expected tier credits NETTED IN so the count of every
        /// material/charge/variation line is right BEFORE invoicing too — not only after.
        /// Without it, Generate Invoice showed a multi-tier material's gross quantity
        /// (30) while Estimates / the created invoice showed the net (26): the modal's
        /// amount reconciliation greedily crossed the remainder against the unnetted
        /// quantity, which surfaced as a bogus 26×$34 and a stray "$4" line.
        ///
        /// Synthesizes the JOB_CLOSE tier credits expected AFTER invoicing; when an
        /// invoice already exists it consumes that invoice's real credits first and
        /// recomputes the remainder from the billed quantity. THE CREDITED QUANTITY'S
        /// PRICE IS RESOLVED THROUGH THE UNIFIED PRICING SERVICE AT THE JOB DATE — the
        /// unit price it captured at add / last unit-count change — and never read off
        /// the item's current master price. A $5 sticker that was typed to $35 at add
        /// therefore credits $30/unit AT ANY ITEM: template, global, or organization.
        ///
        /// Why read-time and not a persisted write: stored master prices can legitimately
        /// drift — recalculation persists a derived item's tier-adjusted current price
        /// back into PurchasePrice — which is why ComputeUnbilledDelta prefers stored
        /// credits, and why the client's own reprice labels the sticker "as of the
        /// original materialization" and reprices unstamped lines from it. Stamping at
        /// add / PATCH from a master could immortalize a drifted value.
        /// </summary>
        Task<UnbilledDelta> ComputeDeltaWithCreditsAsync(Job job, BilledLineSets billed);

        /// <summary>
        /// True when the organization has Counter Sales mode on. Under it a job
        /// invoice materializes the work it talks about: sold-but-unfulfilled items
        /// are auto-fulfilled first and the job is published to InProgress so the
        /// inventory lands (same-transaction consume). With the flag off,
        /// invoicing is unchanged.
        /// </summary>
        Task<bool> IsCounterSalesModeAsync(int organizationId);

        /// <summary>
        /// Generate Invoice (fulfillment dependency): advance every
        /// sellable, not-yet-fulfilled material line on the job to FULFILLED, booking
        /// inventory to the job site via the existing TransferKind.Fulfillment transfer
        /// (no second deduction mechanism, no per-unit movement, no duplicate booking).
        /// Lines whose transfer already booked execution are left untouched.
        /// Under Counter Sales mode this is a no-op: the issue and the fulfill are one
        /// atomic transition then (FulfillmentService.FulfillItemsAsync), so the item is
        /// already FULFILLED with its inventory on the job and simulation found nothing.
        /// </summary>
        Task FulfillJobItemsForInvoiceAsync(Job job, ApplicationUser user);

        /// <summary>
        /// Counter Sales auto-publish for the invoice path, invoice-shaped: a
        /// no-invoice-yet Draft job that already has financial activity (items,
        /// charges, applied invoice credits) moves Draft → InProgress so the
        /// post-invoice inventory resolution has somewhere to land. A job with no
        /// activity at all is still not a real job and is left alone (the dormant
        /// shelf draft stays Draft). Status gates publish downstream, so without
        /// this the deferred resolution had nothing to resolve.
        /// </summary>
        Task PublishDraftJobForInvoiceAsync(Job job, ApplicationUser user);

        /// <summary>
        /// Reverses a previously-applied STORE_CREDIT payment row (insert CANCELED
        /// mirror, decrement balance, audit row). Used by both void and refund flows.
        /// Soft-fails if balance can't be restored.
        /// </summary>
        Task ReleaseInvoiceStoreCreditAsync(Invoice invoice, string userEmail, string reason);

        /// <summary>
        /// Attaches M/L/C to the Items string and sets Status = Completed.
        /// Added for the invoice rework: previously the shelf-continuation
        /// ReferenceNumber got the job's M/L/C in the constructor; with one normal
        /// invoice per job that's gone, so finalization owns the invoice's reference
        /// enrichment and the transition to Completed.
        /// </summary>
        Task FinalizeInvoiceCoreAsync(Invoice invoice, ApplicationUser user);

        /// <summary>
        /// Recalculates job.AmountPaid from non-canceled invoice payments and updates
        /// IsFullyPaid/PaidDate/AmountOutstanding. Maintained so dashboards keep reading
        /// the same fields.
        /// </summary>
        Task UpdateJobPaymentStatusAsync(Job job, string modifiedBy);

        /// <summary>
        /// Walks the invoice-item → JobItem* → Variation chain. Returns a map of
        /// VirtualJobItem.ItemId → human-readable configuration summary.
        /// </summary>
        Task<Dictionary<int, string>> GetJobConfigurationSummariesAsync(Job job);

        /// <summary>
        /// Elevated action-log helper (job payment received, job VOIDED on
        /// payment, non-salesperson invoice milestones). Was TransactionJobService.AddJobUpdate.
        /// </summary>
        void AddJobUpdate(int jobId, JobUpdateType type, string description, string userEmail, string userName,
            JobStatus? oldStatus = null, JobStatus? newStatus = null);

        /// <summary>
        /// Elevated action-log helper for sales order automations
        /// (Sales Order Automations). Was TransactionSalesOrderService.AddSalesOrderUpdate.
        /// </summary>
        void AddSalesOrderUpdate(int salesOrderId, SalesOrderUpdateType type, string description,
            string userEmail, string userName, string? oldStatus = null, string? newStatus = null);
    }
}
