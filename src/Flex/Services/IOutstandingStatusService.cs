namespace Flex.Services;

/// <summary>
/// Manages "Outstanding Payment" and "Outstanding Estimate" status updates
/// </summary>
public interface IOutstandingStatusService
{
    /// <summary>
    /// Check and update "Outstanding Payment" status on job/invoice statuses
    /// </summary>
    /// <param name="organizationId">The organization ID to process</param>
    Task UpdateOutstandingStatusesAsync(int organizationId);

    /// <summary>
    /// Check and update "Outstanding Payment" status for a specific job
    /// </summary>
    /// <param name="jobId">The job ID to check</param>
    Task CheckAndUpdateJobStatusAsync(int jobId);

    /// <summary>
    /// Check and update "Outstanding Payment" status for a specific invoice
    /// </summary>
    /// <param name="invoiceId">The invoice ID to check</param>
    Task CheckAndUpdateInvoiceStatusAsync(int invoiceId);
}
