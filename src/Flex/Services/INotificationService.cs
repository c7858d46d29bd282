using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for managing organization notifications
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Get active notifications for a user within an organization
    /// </summary>
    Task<List<Notification>> GetActiveNotificationsForUserAsync(string userId, int organizationId);

    /// <summary>
    /// Create a new notification
    /// </summary>
    Task<Notification> CreateNotificationAsync(Notification notification);

    /// <summary>
    /// Dismiss a notification
    /// </summary>
    Task DismissNotificationAsync(int notificationId, string userId, int organizationId);

    /// <summary>
    /// Check for and generate transfer-related notifications
    /// </summary>
    Task GenerateTransferNotificationsAsync(int organizationId);

    /// <summary>
    /// Check for and generate job-related notifications
    /// </summary>
    Task GenerateJobNotificationsAsync(int organizationId);

    /// <summary>
    /// Check for and generate payment-related notifications
    /// </summary>
    Task GeneratePaymentNotificationsAsync(int organizationId);

    /// <summary>
    /// Check for and generate purchase order notifications
    /// </summary>
    Task GeneratePurchaseOrderNotificationsAsync(int organizationId);

    /// <summary>
    /// Clean up expired notifications
    /// </summary>
    Task CleanupExpiredNotificationsAsync(int organizationId);
}
