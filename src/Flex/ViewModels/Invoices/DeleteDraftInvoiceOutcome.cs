namespace Flex.ViewModels.Invoices;

/// <summary>Outcome of deleting a draft invoice, carried by <see cref="DeleteDraftInvoiceResult"/>.</summary>
public enum DeleteDraftInvoiceOutcome
{
    Success,
    NotFound,
    NotDraft,
    Consolidated,
    HasPayments,
    SaveFailed
}
