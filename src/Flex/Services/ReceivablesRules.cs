using Flex.Models;

namespace Flex.Services;

/// <summary>
/// The single definition of the "remaining receivables" rule shared by the Receivables Aging
/// report and the Dashboard Outstanding Receivables card:
/// invoices with status Sent, Viewed, PartiallyPaid, Overdue or Outstanding, remaining balance
/// greater than zero, not merged into a consolidated invoice. Draft, Paid and Cancelled invoices
/// are excluded. The remaining balance itself is Invoice.BalanceDue; this type only
/// centralises which statuses count and how past-due days are computed so reports cannot drift.
/// </summary>
public static class ReceivablesRules
{
    /// <summary>
    /// This set drives the Outstanding and Overdue chips and the DaysOverdue column. Changing it
    /// changes every one of them. DaysPastDue drops the time of day: an invoice due on the 10th and
    /// checked on the 13th is 3 days past due.
    /// </summary>
    public static readonly InvoiceStatus[] OutstandingStatuses =
    {
        InvoiceStatus.Sent,
        InvoiceStatus.Viewed,
        InvoiceStatus.PartiallyPaid,
        InvoiceStatus.Overdue,
        InvoiceStatus.Outstanding
    };

    /// <summary>Days past the due date relative to "today"; negative means not yet due.</summary>
    public static int DaysPastDue(Invoice invoice, DateTime today) =>
        (today.Date - invoice.DueDate.Date).Days;
}
