namespace Flex.Models
{
    /// <summary>
    /// Types of notifications that can be displayed to users.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// General notification with no specific entity link.
        /// </summary>
        General,

        /// <summary>
        /// Transfer is in progress.
        /// </summary>
        TransferInProgress,

        /// <summary>
        /// Job is in progress.
        /// </summary>
        JobInProgress,

        /// <summary>
        /// Payment is due (future).
        /// </summary>
        PaymentDue,

        /// <summary>
        /// Payment is overdue (future).
        /// </summary>
        PaymentOverdue,

        /// <summary>
        /// Low stock alert (future).
        /// </summary>
        LowStock,

        /// <summary>
        /// Transfer approval needed (future).
        /// </summary>
        TransferApprovalNeeded,

        /// <summary>
        /// Job has been scheduled (future).
        /// </summary>
        JobScheduled,

        /// <summary>
        /// System alert (future).
        /// </summary>
        SystemAlert,

        /// <summary>
        /// Added last without a summary; appending keeps earlier implicit values unchanged.
        /// </summary>
        ShipmentDeliveryToday
    }
}
