using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines standard payment terms for customer invoicing
    /// </summary>
    public enum PaymentTerms
    {
        /// <summary>
        /// Due on Receipt - Payment is required immediately upon invoice
        /// </summary>
        [Display(Name = "Due on Receipt")]
        DueOnReceipt = 0,

        /// <summary>
        /// Net 15 - Payment due within 15 days of invoice
        /// </summary>
        [Display(Name = "Net 15")]
        Net15 = 1,

        /// <summary>
        /// Net 30 - Payment due within 30 days of invoice
        /// </summary>
        [Display(Name = "Net 30")]
        Net30 = 2,

        /// <summary>
        /// Net 45 - Payment due within 45 days of invoice
        /// </summary>
        [Display(Name = "Net 45")]
        Net45 = 3,

        /// <summary>
        /// Net 60 - Payment due within 60 days of invoice
        /// </summary>
        [Display(Name = "Net 60")]
        Net60 = 4,

        /// <summary>
        /// COD - Cash on Delivery
        /// </summary>
        [Display(Name = "COD")]
        COD = 5,

        /// <summary>
        /// Prepaid - Payment required before service
        /// </summary>
        [Display(Name = "Prepaid")]
        Prepaid = 6
    }
}
