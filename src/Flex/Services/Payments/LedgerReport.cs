using System.Collections.Generic;

namespace Flex.Services.Payments
{
    /// <summary>Size and reconciliation summary of one backfill/rebuild run.</summary>
    public sealed record LedgerReport(
        bool Backfilled,
        int Invoices,
        int Customers,
        int Entries,
        int Unclassified,
        IReadOnlyList<LedgerDifference> Differences);
}
