using Flex.ViewModels.Returns;

namespace Flex.Services
{
    /// <summary>
    /// Service for returning items from jobs/sales orders to inventory.
    /// Handles partial and full returns with automatic sync.
    /// </summary>
    public interface IItemReturnService
    {
        /// <summary>
        /// Gets items available for return from a job, including derived items.
        /// </summary>
        Task<ReturnModalData> GetReturnableItemsForJobAsync(int jobId, int organizationId);

        /// <summary>
        /// Gets items available for return from a sales order.
        /// </summary>
        Task<ReturnModalData> GetReturnableItemsForSalesOrderAsync(int salesOrderId, int organizationId);

        /// <summary>
        /// Returns items from a job/sales order to inventory.
        /// Supports partial returns and specifying destination location.
        /// </summary>
        Task<ReturnResult> ReturnItemsAsync(
            ReturnItemsRequest request,
            int? organizationId = null);

        /// <summary>
        /// Quick-return an APPROVED transfer record to inventory.
        /// Auto-creates a virtual completed transfer and runs the sync-back.
        /// </summary>
        Task<ReturnResult> QuickReturnTransferAsync(
            int transferId,
            string? reason,
            string? userId,
            string? userName,
            int? overrideLocationId = null,
            int? organizationId = null);

        /// <summary>
        /// Returns ALL items from a job/sales order.
        /// Shortcut for removing everything.
        /// </summary>
        Task<ReturnResult> ReturnAllItemsAsync(
            ReturnAllRequest request,
            int? organizationId = null);

        /// <summary>
        /// Cancels a job/sales order and returns all items.
        /// Combines status change with bulk return.
        /// </summary>
        Task<ReturnResult> CancelAndReturnAllAsync(CancelAndReturnRequest request);

        /// <summary>
        /// Gets available locations for return destination.
        /// Filters by organization if set, otherwise returns all.
        /// </summary>
        Task<List<ReturnLocationOption>> GetReturnLocationOptionsAsync(int organizationId);
    }
}
