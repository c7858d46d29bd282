/*
 * Data holders for a financial report: one top-level model carries the date range, per-period
 * rows, a summary, breakdown lists, status counts and monthly trends. Per-period rows, the summary
 * and the per-customer and per-job profit types take their amounts from settable properties and
 * derive totals, profit, margins and change percentages from them on every read. Nothing here
 * fills the values or keeps the derived and stored figures in step. Every margin and change
 * percentage returns 0 when its base is zero instead of dividing.
 */
namespace Flex.ViewModels
{
    public class FinancialReportViewModel
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Starts as an empty list, not null, so enumerating it before any assignment yields no
        /// rows; the other list and dictionary properties below are set up the same way.
        /// </summary>
        public List<FinancialPeriodData> PeriodData { get; set; } = new();
        public FinancialSummary Summary { get; set; } = new();
        public List<ExpenseBreakdown> ExpensesByCategory { get; set; } = new();
        public List<RevenueBreakdown> RevenueBySource { get; set; } = new();
        public List<ProfitByCustomer> ProfitByCustomer { get; set; } = new();
        public List<ProfitByJob> TopProfitableJobs { get; set; } = new();
        public List<LossBreakdown> LossesByType { get; set; } = new();
        /// <summary>
        /// Keyed by a status string with a count per key, so each status appears at most once.
        /// </summary>
        public Dictionary<string, int> JobsByStatus { get; set; } = new();
        public Dictionary<string, int> SalesOrdersByStatus { get; set; } = new();

        public List<MonthlyRevenueTrend> JobsRevenueTrend { get; set; } = new();
        public List<MonthlyRevenueTrend> SalesOrdersRevenueTrend { get; set; } = new();
        public List<MonthlyInvoiceTrend> MonthlyInvoiceTrend { get; set; } = new();

        /// <summary>
        /// Defaults to an empty string rather than being built from StartDate and EndDate.
        /// </summary>
        public string DateRangeLabel { get; set; } = string.Empty;
    }

    public class FinancialPeriodData
    {
        public string Period { get; set; } = string.Empty;
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }

        // ==================== EXPENSES ====================
        public decimal MaterialCosts { get; set; }
        public decimal ShippingCosts { get; set; }
        public decimal LaborCosts { get; set; }
        public decimal CustomCharges { get; set; }

        /// <summary>
        /// Recomputed on each read from the four cost fields; for example 100 + 20 + 50 + 30 gives
        /// 200.
        /// </summary>
        public decimal TotalExpenses => MaterialCosts + ShippingCosts + LaborCosts + CustomCharges;

        // ==================== REVENUE ====================
        // Collected Revenue = JobRevenue + SalesOrderRevenue + StandaloneRevenue + CombinedInvoiceRevenue
        public decimal JobRevenue { get; set; }
        public decimal SalesOrderRevenue { get; set; }
        public decimal StandaloneRevenue { get; set; }
        public decimal CombinedInvoiceRevenue { get; set; }

        /// <summary>
        /// Sums only the four collected sources; the outstanding amounts below are kept apart in
        /// OutstandingRevenue.
        /// </summary>
        public decimal CollectedRevenue => JobRevenue + SalesOrderRevenue + StandaloneRevenue + CombinedInvoiceRevenue;

        // Outstanding Revenue
        public decimal OutstandingJobRevenue { get; set; }
        public decimal OutstandingSalesOrderRevenue { get; set; }
        public decimal OutstandingStandaloneRevenue { get; set; }
        public decimal OutstandingCombinedRevenue { get; set; }

        /// <summary>
        /// Unpaid amounts per source, summed the same way as CollectedRevenue and never added into
        /// it.
        /// </summary>
        public decimal OutstandingRevenue => OutstandingJobRevenue + OutstandingSalesOrderRevenue + OutstandingStandaloneRevenue + OutstandingCombinedRevenue;

        // Job Revenue Breakdown
        public decimal LaborRevenue { get; set; }
        public decimal MaterialRevenue { get; set; }
        public decimal CustomChargeRevenue { get; set; }
        /// <summary>
        /// Adds up its own three settable fields and is not checked against JobRevenue, so the two
        /// can hold different numbers.
        /// </summary>
        public decimal TotalJobRevenueBreakdown => LaborRevenue + MaterialRevenue + CustomChargeRevenue;

        // Sales Order Item Revenue
        public decimal SalesOrderItemRevenue { get; set; }

        // Cost attribution (for profit analysis)
        public decimal AttributedMaterialCosts { get; set; }
        public decimal AttributedShippingCosts { get; set; }
        public decimal AttributedLaborCosts { get; set; }
        public decimal AttributedCustomCharges { get; set; }

        /// <summary>
        /// These attributed costs are separate from the expense fields above, and GrossProfit uses
        /// them, not TotalExpenses.
        /// </summary>
        public decimal TotalAttributedCosts => AttributedMaterialCosts + AttributedShippingCosts + AttributedLaborCosts + AttributedCustomCharges;

        // Gross Profit = Collected Revenue - Total Attributed Costs
        public decimal GrossProfit => CollectedRevenue - TotalAttributedCosts;
        /// <summary>
        /// Returns 0 when CollectedRevenue is zero or negative. Example: collected 1000 and
        /// attributed costs 600 give a gross profit of 400 and a margin of 40.
        /// </summary>
        public decimal GrossMarginPercent => CollectedRevenue > 0 ? (GrossProfit / CollectedRevenue) * 100 : 0;

        // ==================== LOSSES ====================
        public decimal CancelledJobsLoss { get; set; }
        public decimal CancelledOrdersLoss { get; set; }
        public decimal CancelledInvoicesLoss { get; set; }

        /// <summary>
        /// Sums the three cancellation losses; they are not subtracted from GrossProfit.
        /// </summary>
        public decimal TotalLosses => CancelledJobsLoss + CancelledOrdersLoss + CancelledInvoicesLoss;
    }

    public class FinancialSummary
    {
        // Expenses
        public decimal TotalExpenses { get; set; }
        public decimal MaterialCosts { get; set; }
        public decimal ShippingCosts { get; set; }
        public decimal LaborCosts { get; set; }
        public decimal CustomCharges { get; set; }

        // Revenue
        public decimal TotalCollectedRevenue { get; set; }
        public decimal TotalOutstandingRevenue { get; set; }

        // Profit
        public decimal GrossProfit { get; set; }
        public decimal GrossMarginPercent { get; set; }

        // Losses
        public decimal TotalLosses { get; set; }

        // Previous Period (for comparison)
        public decimal PreviousPeriodExpenses { get; set; }
        public decimal PreviousPeriodRevenue { get; set; }
        public decimal PreviousPeriodProfit { get; set; }

        /// <summary>
        /// Returns 0 unless the previous expenses are above zero. Example: previous 800 and current
        /// 1000 give ((1000 - 800) / 800) * 100 = 25.
        /// </summary>
        public decimal ExpenseChangePercent => PreviousPeriodExpenses > 0
            ? ((TotalExpenses - PreviousPeriodExpenses) / PreviousPeriodExpenses) * 100
            : 0;

        /// <summary>
        /// Uses the same rule as ExpenseChangePercent, but applied to collected revenue.
        /// </summary>
        public decimal RevenueChangePercent => PreviousPeriodRevenue > 0
            ? ((TotalCollectedRevenue - PreviousPeriodRevenue) / PreviousPeriodRevenue) * 100
            : 0;

        /// <summary>
        /// Checks for != 0 because profit can be negative, and divides by the absolute value so the
        /// sign shows the direction of change. Example: previous -200 and current 100 give (300 /
        /// 200) * 100 = 150.
        /// </summary>
        public decimal ProfitChangePercent => PreviousPeriodProfit != 0
            ? ((GrossProfit - PreviousPeriodProfit) / Math.Abs(PreviousPeriodProfit)) * 100
            : 0;

        // Inventory
        public decimal CurrentInventoryValue { get; set; }
        public int CurrentInventoryCount { get; set; }
    }

    public class ExpenseBreakdown
    {
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal Percentage { get; set; }
        public int ItemCount { get; set; }
    }

    public class RevenueBreakdown
    {
        public string Source { get; set; } = string.Empty;
        public decimal CollectedAmount { get; set; }
        public decimal OutstandingAmount { get; set; }
        public int PaidInvoiceCount { get; set; }
        public int OutstandingInvoiceCount { get; set; }
    }

    public class ProfitByCustomer
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;

        // Cost breakdown
        public decimal MaterialCost { get; set; }
        public decimal LaborCost { get; set; }
        public decimal CustomChargeCost { get; set; }
        /// <summary>
        /// Covers material, labor and custom charges only; unlike ProfitByJob it has no shipping
        /// cost.
        /// </summary>
        public decimal TotalCost => MaterialCost + LaborCost + CustomChargeCost;

        // Revenue breakdown
        public decimal MaterialRevenue { get; set; }
        public decimal LaborRevenue { get; set; }
        public decimal CustomChargeRevenue { get; set; }
        public decimal StandaloneInvoiceRevenue { get; set; }
        /// <summary>
        /// Set directly, not summed from the four revenue parts above.
        /// </summary>
        public decimal TotalRevenue { get; set; }

        // Outstanding
        public decimal OutstandingBalance { get; set; }

        // Calculated
        public decimal GrossProfit => TotalRevenue - MaterialCost;
        public decimal NetProfit => TotalRevenue - TotalCost;
        public decimal GrossMarginPercent => TotalRevenue > 0 ? (GrossProfit / TotalRevenue) * 100 : 0;
        public decimal NetMarginPercent => TotalRevenue > 0 ? (NetProfit / TotalRevenue) * 100 : 0;

        public int JobCount { get; set; }
        public int SalesOrderCount { get; set; }
        public int StandaloneInvoiceCount { get; set; }
        /// <summary>
        /// Counts jobs and sales orders only; StandaloneInvoiceCount is left out.
        /// </summary>
        public int TotalOrderCount => JobCount + SalesOrderCount;

        // Legacy compatibility
        public decimal Revenue => TotalRevenue;
        public decimal Costs => TotalCost;
        public decimal Profit => NetProfit;
        public decimal MarginPercent => NetMarginPercent;
    }

    public class ProfitByJob
    {
        public int JobId { get; set; }
        public string JobNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public int CustomerId { get; set; }
        public DateTime? CompletedDate { get; set; }

        public decimal Revenue { get; set; }
        public decimal MaterialCost { get; set; }
        public decimal ShippingCost { get; set; }
        public decimal LaborCost { get; set; }
        public decimal CustomCharges { get; set; }
        /// <summary>
        /// Includes shipping with the other three costs. MarginPercent returns 0 when Revenue is
        /// zero or negative.
        /// </summary>
        public decimal TotalCost => MaterialCost + ShippingCost + LaborCost + CustomCharges;
        public decimal Profit => Revenue - TotalCost;
        public decimal MarginPercent => Revenue > 0 ? (Profit / Revenue) * 100 : 0;
    }

    public class LossBreakdown
    {
        public string LossType { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Stored as set by the caller; nothing here derives it from Amount.
        /// </summary>
        public decimal Percentage { get; set; }
    }

    public class DashboardSummary
    {
        public decimal RevenueThisMonth { get; set; }
        public decimal RevenueLastMonth { get; set; }
        /// <summary>
        /// Returns 0 unless last month is above zero. Example: 1200 this month against 1000 last
        /// month gives 20.
        /// </summary>
        public decimal RevenueChangePercent => RevenueLastMonth > 0
            ? ((RevenueThisMonth - RevenueLastMonth) / RevenueLastMonth) * 100
            : 0;
        public decimal ProfitThisMonth { get; set; }
        public decimal OutstandingInvoices { get; set; }
    }

    public class MonthlyRevenueTrend
    {
        /// <summary>
        /// Month is a string stored separately from the numeric Year, and Profit is set directly
        /// rather than derived.
        /// </summary>
        public string Month { get; set; } = string.Empty;
        public int Year { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Monthly invoice breakdown by type and status: paid, outstanding and draft
    /// totals and counts for standalone, job and sales order invoices.
    /// </summary>
    public class MonthlyInvoiceTrend
    {
        /// <summary>
        /// Each invoice type and state has its own total and count pair, so a count can be nonzero
        /// while its total is zero.
        /// </summary>
        public string Month { get; set; } = string.Empty;
        public int Year { get; set; }

        // Paid (collected)
        public decimal StandalonePaidTotal { get; set; }
        public int StandalonePaidCount { get; set; }
        public decimal JobInvoicePaidTotal { get; set; }
        public int JobInvoicePaidCount { get; set; }
        public decimal SalesOrderInvoicePaidTotal { get; set; }
        public int SalesOrderInvoicePaidCount { get; set; }

        // Issued, not yet paid
        public decimal StandaloneOutstandingTotal { get; set; }
        public int StandaloneOutstandingCount { get; set; }
        public decimal JobInvoiceOutstandingTotal { get; set; }
        public int JobInvoiceOutstandingCount { get; set; }
        public decimal SalesOrderInvoiceOutstandingTotal { get; set; }
        public int SalesOrderInvoiceOutstandingCount { get; set; }

        // Drafts
        public decimal StandaloneDraftTotal { get; set; }
        public int StandaloneDraftCount { get; set; }
        public decimal JobInvoiceDraftTotal { get; set; }
        public int JobInvoiceDraftCount { get; set; }
        public decimal SalesOrderInvoiceDraftTotal { get; set; }
        public int SalesOrderInvoiceDraftCount { get; set; }
    }
}
