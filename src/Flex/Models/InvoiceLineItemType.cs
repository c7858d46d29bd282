/*
 * Category of an invoice line, with explicit numeric values and Display names used as labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum InvoiceLineItemType
    {
        [Display(Name = "Material")]
        Material = 0,
        [Display(Name = "Labor")]
        Labor = 1,
        [Display(Name = "Service")]
        Service = 2,
        [Display(Name = "Other")]
        Other = 3
    }
}
