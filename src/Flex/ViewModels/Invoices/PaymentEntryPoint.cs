/*
 * Identifies where a payment was entered: the invoice page or a modal.
 */
namespace Flex.ViewModels.Invoices;

public enum PaymentEntryPoint
{
    InvoicePage,
    Modal
}
