/*
 * Result codes for recording an invoice payment, covering rejected invoice states, overpayment and
 * conflicts.
 */
using Flex.Models;

namespace Flex.ViewModels.Invoices;

public enum RecordPaymentOutcome
{
    Success,
    InvoiceNotFound,
    Consolidated,
    Draft,
    ValidationFailed,
    Overpayment,
    SaveFailed,
    Cancelled,
    TransactionConflict
}
