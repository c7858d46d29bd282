using Flex.Models;
using System.Linq.Expressions;

namespace Flex.Services;

/// <summary>
/// Determines which jobs count as revenue in a date window ("when you actually earn it").
/// Includes jobs completed in the window that had no earlier invoice, plus jobs whose first
/// invoice (on or before completion, or with no completion yet) falls in the window.
/// </summary>
public static class JobRevenueRecognition
{
    /// <summary>
    /// Returns an expression tree, not a delegate, so EF Core can translate it to SQL. Draft and
    /// Cancelled invoices never count as a real invoice.
    /// </summary>
    public static Expression<Func<Job, bool>> InPeriod(DateTime start, DateTime endExclusive, bool counterSalesMode)
    {
        if (counterSalesMode)
        {
            return j => j.CompletedDate >= start && j.CompletedDate < endExclusive;
        }

        // A job counts once: at completion when no real invoice predates it, else at its earliest
        // real invoice, which must not be after completion. An invoice dated the same day as
        // completion falls to the completion branch.
        return j =>
            (j.CompletedDate != null && j.CompletedDate >= start && j.CompletedDate < endExclusive
                && !j.Invoices.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled
                    && i.InvoiceDate < j.CompletedDate))
            || j.Invoices.Any(i =>
                i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled
                    && i.InvoiceDate >= start && i.InvoiceDate < endExclusive
                    && (j.CompletedDate == null || i.InvoiceDate <= j.CompletedDate)
                    && !j.Invoices.Any(o => o.Status != InvoiceStatus.Draft && o.Status != InvoiceStatus.Cancelled
                        && o.InvoiceDate < i.InvoiceDate));
    }
}
