using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for managing stock alerts and vendor notifications
/// </summary>
public interface IStockAlertService
{
    /// <summary>
    /// Get all active stock alerts for an organization
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>List of active stock alerts</returns>
    Task<List<StockAlert>> GetActiveAlertsAsync(int organizationId);
    
    /// <summary>
    /// Get stock alerts grouped by vendor
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <param name="vendorName">Optional vendor name filter</param>
    /// <returns>List of stock alerts for the vendor</returns>
    Task<List<StockAlert>> GetAlertsByVendorAsync(int organizationId, string vendorName);
    
    /// <summary>
    /// Create a new stock alert
    /// </summary>
    /// <param name="itemTemplateId">The item template ID</param>
    /// <param name="locationId">The location ID</param>
    /// <param name="currentStock">Current stock quantity</param>
    /// <param name="threshold">Minimum threshold that was triggered</param>
    /// <returns>The created stock alert</returns>
    Task<StockAlert> CreateAlertAsync(int itemTemplateId, int? locationId, int currentStock, int threshold);
    
    /// <summary>
    /// Acknowledge an alert
    /// </summary>
    /// <param name="alertId">The alert ID</param>
    /// <param name="userId">The user acknowledging the alert</param>
    /// <param name="notes">Optional notes</param>
    Task AcknowledgeAlertAsync(int alertId, string userId, string? notes = null);
    
    /// <summary>
    /// Dismiss an alert
    /// </summary>
    /// <param name="alertId">The alert ID</param>
    /// <param name="userId">The user dismissing the alert</param>
    /// <param name="notes">Optional notes</param>
    Task DismissAlertAsync(int alertId, string userId, string? notes = null);
    
    /// <summary>
    /// Check all items against minimum stock thresholds and create alerts as needed
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>True if any new alerts were created</returns>
    Task<bool> CheckAndCreateAlertsAsync(int organizationId);
    
    /// <summary>
    /// Get items below minimum threshold grouped by vendor
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>Dictionary of vendor name to list of low stock item templates</returns>
    Task<Dictionary<string, List<ItemTemplate>>> GetLowStockItemsByVendorAsync(int organizationId);
    
    /// <summary>
    /// Get low stock items with quantities grouped by vendor
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>List of vendor groups with low stock items and quantities</returns>
    Task<List<Flex.ViewModels.VendorLowStockViewModel>> GetLowStockItemsWithQuantitiesAsync(int organizationId);
    
    /// <summary>
    /// Generate a reorder email for a vendor with low stock items
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <param name="vendorName">The vendor name</param>
    /// <returns>Email content with recipient and body</returns>
    Task<string> GenerateReorderEmailAsync(int organizationId, string vendorName);
}
