namespace Flex.Services
{
    /// <summary>
    /// Outstanding flags for jobs and invoices; the organization-wide pass and the single-record
    /// checks update the same status.
    /// </summary>
    public interface IOutstandingStatusService
    {
        /// <summary>
        /// Updates outstanding status for all jobs and invoices in an organization
        /// </summary>
        Task UpdateOutstandingStatusesAsync(int organizationId);

        /// <summary>
        /// Checks and updates outstanding status for a specific job
        /// </summary>
        Task CheckAndUpdateJobStatusAsync(int jobId);

        /// <summary>
        /// Checks and updates outstanding status for a specific invoice
        /// </summary>
        Task CheckAndUpdateInvoiceStatusAsync(int invoiceId);
    }
}
