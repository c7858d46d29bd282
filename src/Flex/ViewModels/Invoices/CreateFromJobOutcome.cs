namespace Flex.ViewModels.Invoices;

/// <summary>
/// Each failure case is separate, so callers can report why no invoice was made.
/// </summary>
public enum CreateFromJobOutcome
{
    Success,
    JobNotFound,
    GenerationBlocked,
    /// <summary>A pending draft invoice already exists for the job.</summary>
    PendingDraftExists,
    /// <summary>The generated invoice number already exists.</summary>
    InvoiceNumberExists,
    /// <summary>
    /// The job had nothing left that could be billed.
    /// </summary>
    NothingToBill,
    SaveFailed
}
