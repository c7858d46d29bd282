/*
 * Lists kinds of PDF report, numbered from zero in declaration order.
 */
using Flex.Models;

namespace Flex.ViewModels
{
    public enum PdfReportType
    {
        FinancialSummary,
        JobBreakdown,
        CustomerProfitability,
        ExpenseAnalysis,
        RevenueAnalysis,
        InventoryValuation
    }
}
