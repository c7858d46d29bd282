using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Financial reporting for one organization. Every query is scoped by organizationId. The
    /// date-range overloads take explicit start and end dates, while the months overloads count
    /// back from the present. GetTopProfitableJobsAsync returns ProfitByJob in both grouping modes,
    /// so callers need not branch on the combine flag. The two Debug methods return untyped objects
    /// for diagnosis only. RecalculateAllPaymentStatusesAsync rewrites the cached IsFullyPaid and
    /// AmountOutstanding values and returns how many sales orders and jobs it processed.
    /// </summary>
    public interface IFinancialReportService
    {
        /// <summary>
        /// Gets comprehensive financial report data including calculated totals from order items
        /// </summary>
        Task<FinancialReportViewModel> GetFinancialReportAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets period data breakdown for trend analysis
        /// </summary>
        Task<List<FinancialPeriodData>> GetPeriodDataAsync(int organizationId, DateTime startDate, DateTime endDate, string periodType = "month");

        /// <summary>
        /// Gets expense breakdown by category
        /// </summary>
        Task<List<ExpenseBreakdown>> GetExpenseBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets revenue breakdown by category
        /// </summary>
        Task<List<RevenueBreakdown>> GetRevenueBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets profit by customer
        /// </summary>
        Task<List<ProfitByCustomer>> GetProfitByCustomerAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10);

        /// <summary>
        /// Gets profit by job (or by paired Job+SalesOrder groups when the COMBINE_JOBS_WITH_SALES_ORDERS
        /// flag is on). The result type is now ProfitByJob (single type for both modes).
        /// </summary>
        Task<List<ProfitByJob>> GetTopProfitableJobsAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10);

        /// <summary>
        /// Gets loss breakdown showing Excluded, Rejected, and Damaged amounts during selected period
        /// </summary>
        Task<List<LossBreakdown>> GetLossBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Diagnostic method to debug inventory query timeouts
        /// </summary>
        Task<object> GetInventoryDebugInfoAsync(int organizationId);

        /// <summary>
        /// Diagnostic method to debug expense breakdown query timeouts
        /// </summary>
        Task<object> GetExpenseBreakdownDebugAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets dashboard summary with job/sales order counts and revenue by period
        /// </summary>
        Task<DashboardSummary> GetDashboardSummaryAsync(int organizationId);

        /// <summary>
        /// Gets monthly revenue trend for jobs
        /// </summary>
        Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, int months = 6);

        /// <summary>
        /// Gets monthly revenue trend for sales orders
        /// </summary>
        Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, int months = 6);

        /// <summary>
        /// Gets monthly invoice trend
        /// </summary>
        Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, int months = 6);

        /// <summary>
        /// Gets monthly revenue trend for jobs with custom date range
        /// </summary>
        Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets monthly revenue trend for sales orders with custom date range
        /// </summary>
        Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets monthly invoice trend with custom date range
        /// </summary>
        Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets jobs grouped by status for a date range
        /// </summary>
        Task<Dictionary<string, int>> GetJobsByStatusAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Gets sales orders grouped by status for a date range
        /// </summary>
        Task<Dictionary<string, int>> GetSalesOrdersByStatusAsync(int organizationId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Recalculates cached IsFullyPaid and AmountOutstanding for all sales orders and jobs.
        /// </summary>
        Task<(int SalesOrders, int Jobs)> RecalculateAllPaymentStatusesAsync(int organizationId);
    }
}
