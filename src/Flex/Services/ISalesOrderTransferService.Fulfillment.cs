using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service interface for managing transfers related to Sales Orders.
    /// Sales orders generate transfers for inventory of non-"do not order"/"line item only" items;
    /// those items are excluded before transfer generation.
    /// </summary>
    public interface ISalesOrderTransferService
    {
        /// <summary>
        /// Creates transfer(s) for a sales order based on inventory availability.
        /// Creates follow-up transfers for in-transit quantities when needed.
        /// </summary>
        /// <param name="salesOrderId">The sales order ID.</param>
        /// <param name="initiatedById">The user ID who initiated the transfer.</param>
        /// <returns>The created LocationTransferLog, or null if no transfer needed.</returns>
        Task<LocationTransferLog?> CreateTransferForSalesOrderAsync(int salesOrderId, string initiatedById);

        /// <summary>
        /// Updates fulfillment status when a transfer status changes - propagates to SalesOrderItem.
        /// </summary>
        /// <param name="salesOrderId">The sales order ID.</param>
        /// <param name="newStatus">The transfer's new status.</param>
        Task SyncTransferStatusAsync(int salesOrderId, string newStatus);

        /// <summary>
        /// Gets the quantity available at destination for linked SO items.
        /// </summary>
        /// <param name="salesOrderItemId">The SO item ID.</param>
        /// <returns>Quantity at destination.</returns>
        Task<decimal> GetAvailableQuantityAsync(int salesOrderItemId);

        /// <summary>
        /// Updates the sales order fulfillment status based on current transfer states.
        /// </summary>
        /// <param name="salesOrderId">The sales order to update.</param>
        Task UpdateFulfillmentStatusAsync(int salesOrderId);

        /// <summary>
        /// Recalculates and updates the sales order's OrderStatus using <see cref="Flex.Helpers.SalesOrderStatusHelper"/>.
        /// Call this whenever any input to the calculation changes (transfers, counter job, manual stock update, etc.).
        /// If the calculated status changes, updates SalesOrder.OrderStatus and LastStatusUpdate,
        /// logs a LocationAdminLog, and notifies admins of the change.
        /// </summary>
        /// <param name="salesOrderId">The sales order to recalculate.</param>
        /// <returns>The resulting status string.</returns>
        Task<string> RecalculateSalesOrderStatusAsync(int salesOrderId);

        /// <summary>
        /// Queues a background pull of the organization's records of the requested classification
        /// (the invoice list asks for "invoices") and returns at once; later page loads show what
        /// the pull brought in.
        /// </summary>
        Task QueueSyncInvoicesForOrganizationAsync(int organizationId, string? requestedClassification = null);
    }
}
