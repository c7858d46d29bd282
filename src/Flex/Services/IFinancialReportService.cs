/*
 * Declares an organization's financial reports: date-ranged breakdowns of revenue, expenses,
 * profit, losses, job types, estimate conversion and status counts, dashboard trends by months or
 * by dates, receivables aging, untyped debug and inventory reports, and a recalculation of payment
 * statuses.
 */
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Every member takes the organization id as its first argument.
/// </summary>
public interface IFinancialReportService
{
    // Main financial report
    Task<FinancialReportViewModel> GetFinancialReportAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Period-based breakdown data
    Task<List<FinancialPeriodData>> GetPeriodDataAsync(int organizationId, DateTime startDate, DateTime endDate, string periodType = "month");
    
    // Expense breakdown by category
    Task<List<ExpenseBreakdown>> GetExpenseBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Revenue breakdown by service type
    Task<List<RevenueBreakdown>> GetRevenueBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Profitability by customer
    Task<List<ProfitByCustomer>> GetProfitByCustomerAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10);
    
    // Profitability by job
    Task<List<ProfitByJob>> GetTopProfitableJobsAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10);
    
    // Item sales by technician report
    Task<List<TechnicianItemSales>> GetItemSalesByTechnicianAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Receivables aging report
    Task<ReceivablesAging> GetReceivablesAgingAsync(int organizationId, DateTime? asOf = null);
    
    /// <summary>
    /// includeJobs is true unless the caller passes false.
    /// </summary>
    Task<EstimateConversionSummary> GetEstimateConversionAsync(int organizationId, DateTime startDate, DateTime endDate, bool includeJobs = true);
    Task<JobTypeReport> GetJobTypeReportAsync(int organizationId, DateTime startDate, DateTime endDate);
    Task<List<LossBreakdown>> GetLossBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate);
    /// <summary>
    /// Returns object, so the result's shape is not fixed by this contract and callers must know
    /// what is returned.
    /// </summary>
    Task<object> GetInventoryDebugInfoAsync(int organizationId);
    Task<object> GetExpenseBreakdownDebugAsync(int organizationId, DateTime startDate, DateTime endDate);
    Task<object> GetInventoryValueReport(int organizationId);
    /// <summary>
    /// Takes no dates, unlike the ranged reports.
    /// </summary>
    Task<DashboardSummary> GetDashboardSummaryAsync(int organizationId);
    
    // Dashboard revenue trends - Jobs only
    Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, int months = 6);
    
    // Dashboard revenue trends - Sales Orders only
    Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, int months = 6);
    
    // Dashboard trends - Invoices only
    Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, int months = 6);
    
    // Financial Report variants with explicit date ranges
    Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate);
    /// <summary>
    /// Trend overloads share names and differ by trailing arguments: a call such as (orgId, 6)
    /// binds the months form, while (orgId, start, end) binds this date-range form.
    /// </summary>
    Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate);
    /// <summary>
    /// Invoice trends follow the same overload pattern, returning invoice-specific trend rows.
    /// </summary>
    Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Status breakdowns
    Task<Dictionary<string, int>> GetJobsByStatusAsync(int organizationId, DateTime startDate, DateTime endDate);
    /// <summary>
    /// Counts are keyed by a string, so callers look statuses up by text.
    /// </summary>
    Task<Dictionary<string, int>> GetSalesOrdersByStatusAsync(int organizationId, DateTime startDate, DateTime endDate);
    
    // Recalculate all payment statuses
    Task<(int jobsUpdated, int salesOrdersUpdated)> RecalculateAllPaymentStatusesAsync(int organizationId);
}
