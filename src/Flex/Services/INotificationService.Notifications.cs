using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Notifications are scoped by user and organization; the Generate methods build notifications
    /// for a whole organization.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Get all active notifications for a user
        /// </summary>
        Task<List<Notification>> GetActiveNotificationsForUserAsync(string userId, int organizationId);
        
        /// <summary>
        /// Create a notification
        /// </summary>
        Task<Notification> CreateNotificationAsync(Notification notification);
        
        /// <summary>
        /// Dismiss a notification for a user
        /// </summary>
        Task DismissNotificationAsync(int notificationId, string userId, int organizationId);
        
        /// <summary>
        /// Generate transfer notifications for an organization
        /// </summary>
        Task GenerateTransferNotificationsAsync(int organizationId);
        
        /// <summary>
        /// Generate job notifications for an organization
        /// </summary>
        Task GenerateJobNotificationsAsync(int organizationId);
        
        /// <summary>
        /// Generate payment notifications for an organization
        /// </summary>
        Task GeneratePaymentNotificationsAsync(int organizationId);
        
        /// <summary>
        /// Generate purchase order notifications for an organization
        /// </summary>
        Task GeneratePurchaseOrderNotificationsAsync(int organizationId);
        
        /// <summary>
        /// Remove expired notifications for an organization
        /// </summary>
        Task CleanupExpiredNotificationsAsync(int organizationId);
    }
}
