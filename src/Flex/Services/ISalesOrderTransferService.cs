using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for managing sales order transfers and fulfillment
/// </summary>
public interface ISalesOrderTransferService
{
    /// <summary>
    /// Create a transfer for a sales order
    /// </summary>
    /// <param name="salesOrderId">The sales order ID</param>
    /// <param name="initiatedById">ID of the user creating the transfer</param>
    /// <returns>The created transfer</returns>
    Task<LocationTransferLog> CreateTransferForSalesOrderAsync(int salesOrderId, string initiatedById);

    /// <summary>
    /// Sync transfer status with sales order status
    /// </summary>
    /// <param name="salesOrderId">The sales order ID</param>
    /// <param name="newStatus">The new status to sync to</param>
    Task SyncTransferStatusAsync(int salesOrderId, string newStatus);

    /// <summary>
    /// Get available quantity at source location
    /// </summary>
    /// <param name="salesOrderItemId">The sales order item ID</param>
    /// <returns>Available quantity</returns>
    Task<decimal> GetAvailableQuantityAsync(int salesOrderItemId);

    /// <summary>
    /// Update fulfillment status for a sales order
    /// </summary>
    /// <param name="salesOrderId">The sales order ID</param>
    Task UpdateFulfillmentStatusAsync(int salesOrderId);

    /// <summary>
    /// Recalculate sales order status from aggregate transfer item status
    /// </summary>
    /// <param name="salesOrderId">The sales order ID</param>
    /// <returns>The updated status</returns>
    Task<string> RecalculateSalesOrderStatusAsync(int salesOrderId);
}
