using System;
using System.Collections.Generic;
using System.Linq;

namespace Flex.ViewModels
{
    /// <summary>
    /// Comprehensive view model for financial reporting and analysis.
    /// Contains all financial data needed for executive reports and detailed analysis.
    /// </summary>
    public class FinancialReportViewModel
    {
        /// <summary>Report start date</summary>
        public DateTime StartDate { get; set; }

        /// <summary>Report end date</summary>
        public DateTime EndDate { get; set; }

        /// <summary>Period data points for trend analysis (daily, weekly, or monthly)</summary>
        public List<FinancialPeriodData> PeriodData { get; set; } = new();

        /// <summary>Overall financial summary</summary>
        public FinancialSummary Summary { get; set; } = new();

        /// <summary>Expense breakdown by category (materials, shipping, labor, custom)</summary>
        public List<ExpenseBreakdown> ExpensesByCategory { get; set; } = new();

        /// <summary>Revenue breakdown by source (jobs, sales orders, standalone invoices)</summary>
        public List<RevenueBreakdown> RevenueBySource { get; set; } = new();

        /// <summary>Top customers by profitability</summary>
        public List<ProfitByCustomer> ProfitByCustomer { get; set; } = new();

        /// <summary>Top jobs by profitability</summary>
        public List<ProfitByJob> TopProfitableJobs { get; set; } = new();

        /// <summary>Loss analysis breakdown</summary>
        public List<LossBreakdown> LossesByType { get; set; } = new();

        /// <summary>Jobs status distribution</summary>
        public Dictionary<string, int> JobsByStatus { get; set; } = new();

        /// <summary>Sales orders status distribution</summary>
        public Dictionary<string, int> SalesOrdersByStatus { get; set; } = new();

        /// <summary>Monthly revenue trend - Jobs</summary>
        public List<MonthlyRevenueTrend> JobsRevenueTrend { get; set; } = new();

        /// <summary>Monthly revenue trend - Sales Orders</summary>
        public List<MonthlyRevenueTrend> SalesOrdersRevenueTrend { get; set; } = new();

        /// <summary>Monthly Invoice Trend with Payment Status Breakdown</summary>
        public List<MonthlyInvoiceTrend> MonthlyInvoiceTrend { get; set; } = new();

        /// <summary>Per-technician item sales, sourced from perform-service sales orders.</summary>
        public List<TechnicianItemSales> ItemSalesByTechnician { get; set; } = new();

        /// <summary>Estimate → job conversion funnel (converted / lost / pending / other).</summary>
        public EstimateConversionSummary EstimateConversion { get; set; } = new();

        /// <summary>Job counts and revenue split by job type (Maintenance, Installation, Inspection, Other).</summary>
        public JobTypeReport JobTypeReport { get; set; } = new();

        /// <summary>Open sales-order AR aging, bucketed by days overdue / provides revenue-recognition detail.</summary>
        public ReceivablesAging Receivables { get; set; } = new();

        /// <summary>Date range label (Daily, Weekly, Monthly, etc.)</summary>
        public string DateRangeLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Technician-wide item selling report. One row per technician, with item
    /// sale lines extracted from their performed-service template slots.
    /// </summary>
    public class TechnicianItemSales
    {
        /// <summary>Null when the group is a seeded demo user — shown to admins but future demo exclusion never breaks.</summary>
        public string? UserId { get; set; }

        public string TechnicianName { get; set; } = string.Empty;

        public List<TechnicianItemSaleLine> Lines { get; set; } = new();

        /// <summary>Distinct jobs the technician worked in the period.</summary>
        public int JobCount { get; set; }

        /// <summary>
        /// Recomputed from Lines on every read, so it can't drift from the rows. An empty Lines
        /// list gives 0.
        /// </summary>
        public int TotalQuantity => Lines.Sum(l => l.Quantity);

        /// <summary>Sum of (price + surcharge) × qty across the service-template slots the technician performed.</summary>
        public decimal TotalRevenue => Lines.Sum(l => l.Revenue);
    }

    public class TechnicianItemSaleLine
    {
        public int ItemTemplateId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal Revenue { get; set; }
        /// <summary>
        /// Per-item count. The technician-level JobCount is stored on its own, not summed from
        /// these rows, so nothing here rolls line counts up into it.
        /// </summary>
        public int JobCount { get; set; }
    }

    /// <summary>
    /// Open sales-order receivables grouped by customer and bucketed by days past the invoice's due date
    /// (or invoice date when no due date is set). Today's "Invoice by Date / AR by job" views conflate
    /// status and age — this is the missing piece that tells a finance reviewer how long unpaid balances
    /// have actually been outstanding, which is what ASC 606 / cash-collection policy actually needs.
    /// </summary>
    public class ReceivablesAging
    {
        public DateTime AsOfDate { get; set; }
        public List<ReceivablesCustomerRow> Customers { get; set; } = new();

        /// <summary>
        /// Every total below is re-summed across Customers on each read. Nothing is cached, so
        /// adding or editing a row updates all of them.
        /// </summary>
        public int InvoiceCount => Customers.Sum(c => c.InvoiceCount);
        public decimal Current => Customers.Sum(c => c.Current);
        public decimal Days1To30 => Customers.Sum(c => c.Days1To30);
        public decimal Days31To60 => Customers.Sum(c => c.Days31To60);
        public decimal Days61To90 => Customers.Sum(c => c.Days61To90);
        public decimal Over90 => Customers.Sum(c => c.Over90);
        public decimal Total => Customers.Sum(c => c.Total);
        /// <summary>
        /// Everything not in Current counts as past due. Example: Total 1,000 with Current 400
        /// gives PastDue 600.
        /// </summary>
        public decimal PastDue => Total - Current;
        /// <summary>
        /// An empty or zero-balance report shows 0% instead of dividing by zero, and a negative
        /// Total also yields 0. Example: 600 past due of 1,000 gives 60%.
        /// </summary>
        public decimal PastDuePercent => Total > 0 ? (PastDue / Total) * 100m : 0m;
    }

    public class ReceivablesCustomerRow
    {
        /// <summary>
        /// Nullable, so a row can be built without a customer id. CustomerName is still expected.
        /// </summary>
        public int? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int InvoiceCount { get; set; }
        public decimal Current { get; set; }
        public decimal Days1To30 { get; set; }
        public decimal Days31To60 { get; set; }
        public decimal Days61To90 { get; set; }
        public decimal Over90 { get; set; }
        /// <summary>
        /// Each balance must sit in exactly one bucket, or it counts twice here and in the report
        /// totals. Example: 200 current, 50 in 1–30 days and 100 over 90 give 350.
        /// </summary>
        public decimal Total => Current + Days1To30 + Days31To60 + Days61To90 + Over90;
        public decimal PastDue => Total - Current;
        public DateTime? OldestDueDate { get; set; }
        /// <summary>
        /// Stored, not worked out from OldestDueDate, so the two must be set together to agree.
        /// </summary>
        public int MaxDaysPastDue { get; set; }
    }

    /// <summary>
    /// Period-based financial data for trend analysis.
    /// </summary>
    public class FinancialPeriodData
    {
        /// <summary>Period identifier (e.g., "2024-01-15" for daily, "2024-W03" for weekly, "2024-01" for monthly)</summary>
        public string Period { get; set; } = string.Empty;

        /// <summary>Start date of this period</summary>
        public DateTime PeriodStart { get; set; }

        /// <summary>End date of this period</summary>
        public DateTime PeriodEnd { get; set; }

        // Expenses by category
        public decimal MaterialCosts { get; set; }
        public decimal ShippingCosts { get; set; }
        public decimal LaborCosts { get; set; }
        public decimal CustomCharges { get; set; }
        /// <summary>
        /// GrossProfit does not use this; it subtracts TotalAttributedCosts. The two totals can
        /// differ for the same period.
        /// </summary>
        public decimal TotalExpenses => MaterialCosts + ShippingCosts + LaborCosts + CustomCharges;

        // Revenue by source - COLLECTED (Paid)
        public decimal JobRevenue { get; set; }
        public decimal SalesOrderRevenue { get; set; }
        public decimal StandaloneRevenue { get; set; }
        public decimal CombinedInvoiceRevenue { get; set; }
        /// <summary>
        /// Paid revenue only. OutstandingRevenue is kept apart and never enters GrossProfit or the
        /// margin.
        /// </summary>
        public decimal CollectedRevenue => JobRevenue + SalesOrderRevenue + StandaloneRevenue + CombinedInvoiceRevenue;

        // Revenue by source - OUTSTANDING (Not Paid)
        public decimal OutstandingJobRevenue { get; set; }
        public decimal OutstandingSalesOrderRevenue { get; set; }
        public decimal OutstandingStandaloneRevenue { get; set; }
        public decimal OutstandingCombinedRevenue { get; set; }
        public decimal OutstandingRevenue => OutstandingJobRevenue + OutstandingSalesOrderRevenue + OutstandingStandaloneRevenue + OutstandingCombinedRevenue;

        // Job revenue breakdown
        public decimal LaborRevenue { get; set; }
        public decimal MaterialRevenue { get; set; }
        public decimal CustomChargeRevenue { get; set; }
        /// <summary>
        /// Nothing ties this split to JobRevenue, and SalesOrderItemRevenue below is not part of
        /// it.
        /// </summary>
        public decimal TotalJobRevenueBreakdown => LaborRevenue + MaterialRevenue + CustomChargeRevenue;
        public decimal SalesOrderItemRevenue { get; set; }

        // Attributed costs based on invoice periods
        public decimal AttributedMaterialCosts { get; set; }
        public decimal AttributedShippingCosts { get; set; }
        public decimal AttributedLaborCosts { get; set; }
        public decimal AttributedCustomCharges { get; set; }
        /// <summary>
        /// This, not TotalExpenses, is what GrossProfit subtracts.
        /// </summary>
        public decimal TotalAttributedCosts => AttributedMaterialCosts + AttributedShippingCosts + AttributedLaborCosts + AttributedCustomCharges;

        // Profit metrics
        public decimal GrossProfit => CollectedRevenue - TotalAttributedCosts;
        /// <summary>
        /// Example: 10,000 collected against 6,000 attributed costs gives GrossProfit 4,000 and a
        /// 40% margin. With nothing collected the margin reads 0, even when costs make GrossProfit
        /// negative.
        /// </summary>
        public decimal GrossMarginPercent => CollectedRevenue > 0 ? (GrossProfit / CollectedRevenue) * 100 : 0;

        // Losses
        public decimal CancelledJobsLoss { get; set; }
        public decimal CancelledOrdersLoss { get; set; }
        public decimal CancelledInvoicesLoss { get; set; }
        /// <summary>
        /// Reported on its own. Losses are not subtracted from GrossProfit.
        /// </summary>
        public decimal TotalLosses => CancelledJobsLoss + CancelledOrdersLoss + CancelledInvoicesLoss;
    }

    /// <summary>
    /// Estimate → job conversion funnel. Statuses map onto the actual ESTIMATE*/JOBESTIMATE* status system;
    /// "Converted" = the financial-outcome statuses (WON/COMPLETED/INVOICED/PAID) — i.e. the estimate became
    /// a real, financially-tracked job. Amount totals prefer the linked job's invoice total, falling back to
    /// the stored estimate total when no job exists yet.
    /// </summary>
    public class EstimateConversionSummary
    {
        /// <summary>
        /// Derived from the four buckets, so each estimate must land in exactly one of them.
        /// </summary>
        public int TotalEstimates => Converted + Lost + Pending + Other;

        public int Converted { get; set; }         // WON, JOBCOMPLETED, JOBINVOICED, PAID
        public int Lost { get; set; }              // LOST, EXPIRED, JOBCANCELLED
        public int Pending { get; set; }           // DRAFT, WAITINGCONFIRM
        public int Other { get; set; }             // ACTIVE, ONHOLD, JOBPENDING, JOBIN_PROGRESS

        public decimal ConvertedValue { get; set; }
        public decimal LostValue { get; set; }
        public decimal PendingValue { get; set; }
        public decimal OtherValue { get; set; }

        /// <summary>
        /// Pending and Other are left out, so this measures decided estimates only. Example: 6
        /// converted, 2 lost and 10 pending give 6 / 8 = 75%. The decimal cast stops the division
        /// truncating to 0. With nothing decided the rate is 0.
        /// </summary>
        public decimal ConversionRatePercent => (Converted + Lost) > 0 ? ((decimal)Converted / (Converted + Lost)) * 100 : 0;
        /// <summary>
        /// Stored, not derived from the value totals and TotalEstimates.
        /// </summary>
        public decimal AverageEstimateValue { get; set; }

        /// <summary>
        /// Job rows (JobType == null) are NULL-safe excluded: they're jobs, not estimates, and counting them
        /// here silently inflates TotalEstimates and therefore CompletionRate. Surfaced for transparency.
        /// </summary>
        public int ExcludedDirectJobs { get; set; }

        /// <summary>
        /// Set false for org-level rollups that only have pre-aggregated status counts and don't carry
        /// JobType — so ExcludedDirectJobs is unknown rather than reported as a misleading zero.
        /// Per-location reports (which do carry JobType per row) leave this true.
        /// </summary>
        public bool IncludesJobs { get; set; } = true;
    }

    /// <summary>
    /// Revenue + volume for one job type (Maintenance / Installation / Inspection / Other) over the selected range.
    /// Per-row breakdown lives on <see cref="JobTypeCustomerRow"/>; this is the rolled-up total shown in the table.
    /// </summary>
    public class JobTypeBreakdownRow
    {
        public string JobType { get; set; } = string.Empty;
        public int JobCount { get; set; }
        public int CustomerCount { get; set; }
        public decimal TotalRevenue { get; set; }
        /// <summary>
        /// Zero-filled types have JobCount 0 and report 0 rather than dividing by zero. Example: 5
        /// jobs totalling 2,500 give 500.
        /// </summary>
        public decimal AverageRevenuePerJob => JobCount > 0 ? TotalRevenue / JobCount : 0;
    }

    /// <summary>One customer's maintenance vs installation activity in the selected range.</summary>
    public class JobTypeCustomerRow
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int JobCount { get; set; }
        public decimal TotalRevenue { get; set; }
    }

    /// <summary>
    /// The report's job-type split — counts and revenue per JobType, plus per-customer breakdowns for the two
    /// types where counts-per-customer actually means something (Maintenance = recurring account, Installation
    /// = new business). Other job types deliberately don't get a per-customer list: for repair/inspection/etc.
    /// the count is just "jobs done" with no recurring-account meaning.
    /// </summary>
    public class JobTypeReport
    {
        /// <summary>One row per JobType constant, zero-filled for types with no jobs in the range.</summary>
        public List<JobTypeBreakdownRow> Types { get; set; } = new();
        /// <summary>
        /// Only Maintenance and Installation get per-customer lists. The other types appear in
        /// Types alone.
        /// </summary>
        public List<JobTypeCustomerRow> MaintenanceCustomers { get; set; } = new();
        public List<JobTypeCustomerRow> Installations { get; set; } = new();
    }

    /// <summary>
    /// Overall financial summary with KPIs and ratios.
    /// </summary>
    public class FinancialSummary
    {
        // Totals for the period
        public decimal TotalExpenses { get; set; }
        public decimal MaterialCosts { get; set; }
        public decimal ShippingCosts { get; set; }
        public decimal LaborCosts { get; set; }
        public decimal CustomCharges { get; set; }

        public decimal TotalCollectedRevenue { get; set; }
        public decimal TotalOutstandingRevenue { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Stored, unlike FinancialPeriodData where profit and margin are derived. Whoever fills
        /// this must keep it consistent with the totals above.
        /// </summary>
        public decimal GrossMarginPercent { get; set; }

        public decimal TotalLosses { get; set; }

        // Comparative period (if applicable)
        public decimal PreviousPeriodExpenses { get; set; }
        public decimal PreviousPeriodRevenue { get; set; }
        public decimal PreviousPeriodProfit { get; set; }

        /// <summary>
        /// Gives 0 when there is no positive prior figure, so a rise from nothing shows as no
        /// change. Example: 1,200 now against 1,000 before gives 20%.
        /// </summary>
        public decimal ExpenseChangePercent =>
            PreviousPeriodExpenses > 0 ? ((TotalExpenses - PreviousPeriodExpenses) / PreviousPeriodExpenses) * 100 : 0;

        /// <summary>
        /// Same guard as the expense change: a previous revenue of zero or below gives 0.
        /// </summary>
        public decimal RevenueChangePercent =>
            PreviousPeriodRevenue > 0 ? ((TotalCollectedRevenue - PreviousPeriodRevenue) / PreviousPeriodRevenue) * 100 : 0;

        /// <summary>
        /// Divides by the absolute previous profit so the sign follows the direction of change,
        /// even when coming out of a loss. Example: -200 before and 100 now give 300 / 200 = +150%,
        /// where dividing by -200 would read -150%. Only a previous profit of exactly zero gives 0.
        /// </summary>
        public decimal ProfitChangePercent =>
            PreviousPeriodProfit != 0 ? ((GrossProfit - PreviousPeriodProfit) / Math.Abs(PreviousPeriodProfit)) * 100 : 0;

        // Resources
        public decimal CurrentInventoryValue { get; set; }
        public int CurrentInventoryCount { get; set; }

        // Performance
        public decimal AverageRevenuePerJob { get; set; }
        /// <summary>
        /// Stored alongside AverageRevenuePerJob. Nothing here derives one from the other.
        /// </summary>
        public int RecognizedJobCount { get; set; }
    }

    /// <summary>
    /// Expense breakdown by category.
    /// </summary>
    public class ExpenseBreakdown
    {
        public string Category { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        /// <summary>
        /// Stored as given. Nothing here checks that the rows add up to 100.
        /// </summary>
        public decimal Percentage { get; set; }
        public int ItemCount { get; set; }
    }

    /// <summary>
    /// Revenue breakdown by source.
    /// </summary>
    public class RevenueBreakdown
    {
        public string Source { get; set; } = string.Empty;
        public decimal CollectedAmount { get; set; }
        public decimal OutstandingAmount { get; set; }
        public int PaidInvoiceCount { get; set; }
        public int OutstandingInvoiceCount { get; set; }
    }

    /// <summary>
    /// Profitability analysis by customer.
    /// </summary>
    public class ProfitByCustomer
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;

        // Costs
        public decimal MaterialCost { get; set; }
        public decimal LaborCost { get; set; }
        public decimal CustomChargeCost { get; set; }
        public decimal TotalCost => MaterialCost + LaborCost + CustomChargeCost;

        // Revenue breakdown
        public decimal MaterialRevenue { get; set; }
        public decimal LaborRevenue { get; set; }
        public decimal CustomChargeRevenue { get; set; }
        public decimal StandaloneInvoiceRevenue { get; set; }
        /// <summary>
        /// Stored, not summed from the breakdown above, so the parts and this total can disagree
        /// when filled separately.
        /// </summary>
        public decimal TotalRevenue { get; set; }

        // Outstanding (not yet paid)
        public decimal OutstandingBalance { get; set; }

        // Profit metrics
        public decimal GrossProfit => TotalRevenue - MaterialCost;
        /// <summary>
        /// GrossProfit above takes off MaterialCost only, while NetProfit takes off every cost.
        /// Example: revenue 1,000 with material 300, labor 200 and custom 100 gives gross 700 (70%)
        /// and net 400 (40%).
        /// </summary>
        public decimal NetProfit => TotalRevenue - TotalCost;
        public decimal GrossMarginPercent => TotalRevenue > 0 ? (GrossProfit / TotalRevenue) * 100 : 0;
        public decimal NetMarginPercent => TotalRevenue > 0 ? (NetProfit / TotalRevenue) * 100 : 0;

        // Order volume
        public int JobCount { get; set; }
        public int SalesOrderCount { get; set; }
        public int StandaloneInvoiceCount { get; set; }
        /// <summary>
        /// Standalone invoices are not counted here. StandaloneInvoiceCount stays separate.
        /// </summary>
        public int TotalOrderCount => JobCount + SalesOrderCount;

        // Backward compatibility aliases
        public decimal Revenue => TotalRevenue;
        /// <summary>
        /// These aliases forward to the net figures, so MarginPercent is the net margin, not
        /// GrossMarginPercent.
        /// </summary>
        public decimal Costs => TotalCost;
        public decimal Profit => NetProfit;
        public decimal MarginPercent => NetMarginPercent;
    }

    /// <summary>
    /// Profitability analysis by job.
    /// </summary>
    public class ProfitByJob
    {
        public int JobId { get; set; }
        public string JobNumber { get; set; } = string.Empty;
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public DateTime? CompletedDate { get; set; }

        // Costs
        public decimal MaterialCost { get; set; }
        public decimal ShippingCost { get; set; }
        public decimal LaborCost { get; set; }
        public decimal CustomCharges { get; set; }
        /// <summary>
        /// Includes ShippingCost, unlike ProfitByCustomer.TotalCost, so the two don't compare line
        /// for line.
        /// </summary>
        public decimal TotalCost => MaterialCost + ShippingCost + LaborCost + CustomCharges;

        // Revenue
        public decimal Revenue { get; set; }

        // Profit
        public decimal Profit => Revenue - TotalCost;
        /// <summary>
        /// Reads 0 when Revenue is 0, even if there are costs. With revenue it goes negative on a
        /// loss: 800 revenue against 1,000 cost gives -25%.
        /// </summary>
        public decimal MarginPercent => Revenue > 0 ? (Profit / Revenue) * 100 : 0;
    }

    /// <summary>
    /// Loss analysis breakdown.
    /// </summary>
    public class LossBreakdown
    {
        public string LossType { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Stored as given. Nothing here checks that the rows add up to 100.
        /// </summary>
        public decimal Percentage { get; set; }
    }

    /// <summary>
    /// Dashboard summary metrics for quick overview.
    /// </summary>
    public class DashboardSummary
    {
        public decimal RevenueThisMonth { get; set; }
        public decimal RevenueLastMonth { get; set; }
        /// <summary>
        /// Gives 0 when last month had no revenue, the same rule FinancialSummary uses for its
        /// change figures.
        /// </summary>
        public decimal RevenueChangePercent =>
            RevenueLastMonth > 0 ? ((RevenueThisMonth - RevenueLastMonth) / RevenueLastMonth) * 100 : 0;

        public decimal ProfitThisMonth { get; set; }
        public decimal OutstandingInvoices { get; set; }
    }

    /// <summary>
    /// Monthly invoice trend data showing revenue over time.
    /// Shows: Via Total (invoices + sales orders), Via Item, and Pending/Outstanding revenue.
    /// </summary>
    public class MonthlyRevenueTrend
    {
        public int Year { get; set; }
        public string Month { get; set; } = string.Empty;
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Monthly invoice trend data broken down by payment status:
    /// - Paid/Collected: Payment incoming (green)
    /// - Outstanding: Payment pending (red)
    /// - Draft: Unconfirmed, unlocked invoices (white/no-color)
    /// </summary>
    public class MonthlyInvoiceTrend
    {
        /// <summary>
        /// Each source and status pair is carried on its own. There are no derived totals, so any
        /// sum is left to the consumer.
        /// </summary>
        public int Year { get; set; }
        public string Month { get; set; } = string.Empty;

        // Paid invoices (Payment incoming - GREEN)
        public decimal StandalonePaidTotal { get; set; }
        public int StandalonePaidCount { get; set; }

        public decimal JobInvoicePaidTotal { get; set; }
        public int JobInvoicePaidCount { get; set; }

        public decimal SalesOrderInvoicePaidTotal { get; set; }
        public int SalesOrderInvoicePaidCount { get; set; }

        // Outstanding invoices (Payment pending - RED)
        public decimal StandaloneOutstandingTotal { get; set; }
        public int StandaloneOutstandingCount { get; set; }

        public decimal JobInvoiceOutstandingTotal { get; set; }
        public int JobInvoiceOutstandingCount { get; set; }

        public decimal SalesOrderInvoiceOutstandingTotal { get; set; }
        public int SalesOrderInvoiceOutstandingCount { get; set; }

        // Draft invoices (Unconfirmed, unlocked - WHITE/no color)
        public decimal StandaloneDraftTotal { get; set; }
        public int StandaloneDraftCount { get; set; }

        public decimal JobInvoiceDraftTotal { get; set; }
        public int JobInvoiceDraftCount { get; set; }

        public decimal SalesOrderInvoiceDraftTotal { get; set; }
        public int SalesOrderInvoiceDraftCount { get; set; }
    }
}
