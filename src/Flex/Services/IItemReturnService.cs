using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling item returns when jobs/sales orders are fulfilled or completed.
    /// Manages single return, partial return, and return all scenarios.
    /// </summary>
    public interface IItemReturnService
    {
        /// <summary>
        /// Gets items that can be returned for a job (status: checked out)
        /// </summary>
        Task<ReturnModalData> GetReturnableItemsForJobAsync(int jobId, int organizationId);

        /// <summary>
        /// Gets items that can be returned for a sales order (status: issued, partially fulfilled)
        /// </summary>
        Task<ReturnModalData> GetReturnableItemsForSalesOrderAsync(int salesOrderId, int organizationId);

        /// <summary>
        /// Returns selected items with specified quantities and actions
        /// </summary>
        Task<ReturnResult> ReturnItemsAsync(ReturnItemsRequest request, int? organizationId = null);

        /// <summary>
        /// Performs a single-click return for a transfer: full quantity to the transfer's source location, no modal.
        /// </summary>
        Task<ReturnResult> QuickReturnTransferAsync(int transferId, string? reason, string userId, string userName, int? overrideLocationId = null, int? organizationId = null);

        /// <summary>
        /// Returns all items for a job or sales order with a single action
        /// </summary>
        Task<ReturnResult> ReturnAllItemsAsync(ReturnAllRequest request, int? organizationId = null);

        /// <summary>
        /// Cancels the job/order/pickList and returns all items
        /// </summary>
        Task<ReturnResult> CancelAndReturnAllAsync(CancelAndReturnRequest request);

        /// <summary>
        /// Gets org's locations that can receive returned stock (non-excluded type, not deactivated).
        /// </summary>
        Task<List<ReturnLocationOption>> GetReturnLocationOptionsAsync(int organizationId);
    }
}
