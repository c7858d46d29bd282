/*
 * Declares the invoice operations that callers use to build defaults, create invoices from a job
 * or standalone, edit, refresh or void drafts, and record payments. Most members take an
 * organization id next to the invoice or job id, plus the acting user's id, user or email. Several
 * job-facing members receive an already-loaded Job entity rather than an id.
 */
using Flex.Models;
using Flex.ViewModels.Invoices;
using Microsoft.EntityFrameworkCore.Storage;

namespace Flex.Services
{
    /// <summary>
    /// Invoice lifecycle: building defaults, creating from a job or standalone,
    /// draft edits, voiding, payments and the job/sales-order update trail.
    /// </summary>
    public interface IInvoiceService
    {
        /// <summary>
        /// A null invoiceDate is allowed; the date then used is up to the implementation.
        /// </summary>
        Task<GenerateInvoiceDefaults> BuildGenerateDefaultsAsync(Job job, DateTime? invoiceDate = null);

        Task<CreateFromJobResult> CreateFromJobAsync(int jobId, int orgId, GenerateInvoiceRequest request, string actorUserId);

        Task<StandaloneInvoiceDefaults> BuildStandaloneDefaultsAsync(int orgId, DateTime? invoiceDate = null);

        Task<CreateStandaloneResult> CreateStandaloneAsync(CreateStandaloneInvoiceRequest request, int orgId, string actorUserId);

        Task<InvoiceOperationResult> VoidAsync(int invoiceId, int orgId, string reason, string actorUserId);

        Task<DeleteDraftInvoiceResult> DeleteDraftAsync(int invoiceId, int orgId, string actorUserId,
            string? auditNote = null, CancellationToken cancellationToken = default);

        Task<InvoiceOperationResult> UpdateDraftAsync(int invoiceId, int orgId, UpdateInvoiceDraftRequest request,
            string actorUserId, CancellationToken cancellationToken = default);

        Task<InvoiceOperationResult> RefreshDraftFromJobAsync(int invoiceId, int orgId, string actorUserId,
            CancellationToken cancellationToken = default);

        Task<RecordPaymentResult> RecordPaymentAsync(int invoiceId, int orgId, PaymentRequest request, string actorUserId);

        Task<Invoice> MarkSentAsync(int invoiceId, int orgId, string actorUserId);

        /// <summary>
        /// The caller receives an open EF Core transaction and owns it: it must commit or dispose
        /// it, so any payment work meant to run under this lock goes between this call and that
        /// commit.
        /// </summary>
        Task<IDbContextTransaction> BeginPaymentLockAsync(int orgId, IReadOnlyCollection<int> invoiceIds, bool lockCustomer);

        Task ApplyConsolidatedPaymentChangeAsync(Invoice invoice, bool wasPaid, string modifiedBy);

        /// <summary>
        /// The billed line sets are passed in, so the caller fetches them first, for example
        /// through IInvoicedLineService.GetBilledLineSetsAsync.
        /// </summary>
        Task<UnbilledDelta> ComputeDeltaWithCreditsAsync(Job job, BilledLineSets billed);

        Task<bool> IsCounterSalesModeAsync(int organizationId);

        Task FulfillJobItemsForInvoiceAsync(Job job, ApplicationUser user);

        Task PublishDraftJobForInvoiceAsync(Job job, ApplicationUser user);

        Task ReleaseInvoiceStoreCreditAsync(Invoice invoice, string userEmail, string reason);

        Task FinalizeInvoiceCoreAsync(Invoice invoice, ApplicationUser user);

        Task UpdateJobPaymentStatusAsync(Job job, string modifiedBy);

        Task<Dictionary<int, string>> GetJobConfigurationSummariesAsync(Job job);

        /// <summary>
        /// Job entries take the JobStatus enum for the optional old and new status, while
        /// AddSalesOrderUpdate takes plain strings.
        /// </summary>
        void AddJobUpdate(int jobId, JobUpdateType type, string description, string userEmail, string userName,
            JobStatus? oldStatus = null, JobStatus? newStatus = null);

        void AddSalesOrderUpdate(int salesOrderId, SalesOrderUpdateType type, string description, string userEmail,
            string userName, string? oldStatus = null, string? newStatus = null);
    }
}
