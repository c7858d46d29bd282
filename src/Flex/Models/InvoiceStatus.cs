using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Tracks the lifecycle state of an invoice - different from JobStatus which tracks work state
    /// </summary>
    public enum InvoiceStatus
    {
        /// <summary>
        /// Invoice has been created but not yet finalized or sent to customer
        /// </summary>
        [Display(Name = "Draft")]
        Draft = 0,

        /// <summary>
        /// Invoice has been sent to customer and is awaiting payment
        /// </summary>
        [Display(Name = "Sent")]
        Sent = 1,

        /// <summary>
        /// Customer has viewed the invoice but has not yet made payment
        /// </summary>
        [Display(Name = "Viewed")]
        Viewed = 2,

        /// <summary>
        /// Partial payment has been received, balance still outstanding
        /// </summary>
        [Display(Name = "Partially Paid")]
        PartiallyPaid = 3,

        /// <summary>
        /// Invoice has been paid in full
        /// </summary>
        [Display(Name = "Paid")]
        Paid = 4,

        /// <summary>
        /// Payment is overdue - past the due date without full payment
        /// </summary>
        [Display(Name = "Overdue")]
        Overdue = 5,

        /// <summary>
        /// Invoice has been cancelled and is no longer valid
        /// </summary>
        [Display(Name = "Cancelled")]
        Cancelled = 6,

        /// <summary>
        /// Added after Cancelled with value 7, so ordering by number does not follow the lifecycle
        /// order.
        /// </summary>
        [Display(Name = "Outstanding")]
        Outstanding = 7,

        /// <summary>
        /// Invoice has been consolidated into another invoice. No longer receives updates.
        /// </summary>
        [Display(Name = "Consolidated")]
        Consolidated = 8
    }
}
