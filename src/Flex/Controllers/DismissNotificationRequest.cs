/*
 * Carries the ID of one notification to dismiss.
 */
namespace Flex.Controllers
{
    public class DismissNotificationRequest
    {
        /// <summary>
        /// Defaults to 0 when never assigned.
        /// </summary>
        public int NotificationId { get; set; }
    }
}
