/*
 * Categories of sales order update with Display labels; only GeneralNote has an explicit value, so
 * the rest run one to six.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum SalesOrderUpdateType
    {
        [Display(Name = "General Note")]
        GeneralNote = 0,

        [Display(Name = "Status Change")]
        StatusChange,

        [Display(Name = "Payment Update")]
        PaymentUpdate,

        [Display(Name = "Fulfillment Update")]
        FulfillmentUpdate,

        [Display(Name = "Shipment Update")]
        ShipmentUpdate,

        /// <summary>
        /// Return is five through implicit numbering, so inserting an earlier member would shift
        /// it.
        /// </summary>
        [Display(Name = "Return")]
        Return,

        [Display(Name = "Cancellation")]
        Cancellation
    }
}
