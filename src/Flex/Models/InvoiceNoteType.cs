using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines the type of invoice note for categorization and filtering
    /// </summary>
    public enum InvoiceNoteType
    {
        /// <summary>
        /// General note - internal notes not visible to customer
        /// </summary>
        [Display(Name = "General Note")]
        General = 0,

        /// <summary>
        /// Payment note - notes about payment discussions, promises to pay, etc.
        /// </summary>
        [Display(Name = "Payment Note")]
        Payment = 1,

        /// <summary>
        /// Internal note - administrative notes that should not be shared with customer
        /// </summary>
        [Display(Name = "Internal Note")]
        Internal = 2,

        /// <summary>
        /// Customer communication - notes about communication sent to/from customer
        /// </summary>
        [Display(Name = "Customer Communication")]
        CustomerCommunication = 3,

        /// <summary>
        /// Billing adjustment - notes about billing adjustments, discounts, credits
        /// </summary>
        [Display(Name = "Billing Adjustment")]
        BillingAdjustment = 4
    }
}
