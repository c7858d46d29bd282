using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing stock alerts and stock checking.
    /// </summary>
    public interface IStockAlertService
    {
        /// <summary>
        /// Gets all active (unresolved, not dismissed) stock alerts for an organization.
        /// </summary>
        Task<List<StockAlert>> GetActiveAlertsAsync(int organizationId);

        /// <summary>
        /// Gets all active stock alerts for items from a specific vendor.
        /// </summary>
        Task<List<StockAlert>> GetAlertsByVendorAsync(int organizationId, string vendorName);

        /// <summary>
        /// Creates a new stock alert for an item that has fallen below threshold.
        /// </summary>
        /// <param name="itemTemplateId">The item that is low on stock</param>
        /// <param name="locationId">The location where stock is low (null for org-wide)</param>
        /// <param name="currentStock">Current stock quantity</param>
        /// <param name="threshold">The threshold value that was crossed</param>
        Task<StockAlert> CreateAlertAsync(int itemTemplateId, int? locationId, int currentStock, int threshold);

        /// <summary>
        /// Acknowledges a stock alert.
        /// </summary>
        Task AcknowledgeAlertAsync(int alertId, string userId, string? notes = null);

        /// <summary>
        /// Dismisses a stock alert without adding to purchase order.
        /// </summary>
        Task DismissAlertAsync(int alertId, string userId, string? notes = null);

        /// <summary>
        /// Runs the stock check for an organization and creates alerts for items below threshold.
        /// Should be called periodically (e.g., daily) or on demand.
        /// </summary>
        Task<bool> CheckAndCreateAlertsAsync(int organizationId);

        /// <summary>
        /// Gets all item templates that are currently below their minimum stock threshold.
        /// </summary>
        /// <returns>Dictionary grouped by vendor name</returns>
        Task<Dictionary<string, List<ItemTemplate>>> GetLowStockItemsByVendorAsync(int organizationId);
        
        /// <summary>
        /// Gets all low stock items with quantity needed to reach threshold, grouped by vendor.
        /// Calculates quantity as: Threshold - (Sum of Items.Quantity where Status = "available").
        /// </summary>
        /// <param name="organizationId">The organization ID</param>
        /// <returns>List of vendor groups with low stock items and quantities</returns>
        Task<List<Flex.ViewModels.VendorLowStockViewModel>> GetLowStockItemsWithQuantitiesAsync(int organizationId);

        /// <summary>
        /// Generates a reorder email body for a specific vendor's low-stock items, summing
        /// ordered quantity over open Vendor StoreHandlingType lines.
        /// </summary>
        Task<string> GenerateReorderEmailAsync(int organizationId, string vendorName);
    }
}
