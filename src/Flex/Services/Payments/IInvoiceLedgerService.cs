namespace Flex.Services.Payments;

/// <summary>
/// The invoice payment ledger: recomputes paid amounts, applied credit and customer credit
/// balances from the ledger entries and reports where the stored columns differ.
/// </summary>
public interface IInvoiceLedgerService
{
    Task<LedgerReport> CheckAsync(CancellationToken ct = default);
}
