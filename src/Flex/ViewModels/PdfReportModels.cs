/*
 * Holds the data for one financial PDF report. PdfFinancialSummary carries the report's summary
 * figures and lists of per-job, per-sales-order and per-invoice breakdowns, and the job and
 * sales-order breakdowns also carry their own line details. The breakdown and detail classes
 * compute their totals, profit and margin from their stored amounts each time they are read. Every
 * figure on PdfFinancialSummary itself is a plain stored value. Margins are percentages of revenue
 * and drop to 0 when revenue is not positive.
 */
namespace Flex.ViewModels;

/// <summary>Everything one financial PDF report shows: the summary figures and the breakdowns.</summary>
public class PdfFinancialSummary
{
    public string ReportTitle { get; set; } = string.Empty;
    public string DateRange { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public string OrganizationName { get; set; } = string.Empty;

    /// <summary>
    /// Nothing on this class derives GrossProfit, the margin or the change percentages from the
    /// other figures, so the code filling it must keep them consistent.
    /// </summary>
    public decimal TotalRevenue { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal GrossMarginPercent { get; set; }
    public decimal OutstandingRevenue { get; set; }

    public decimal MaterialCosts { get; set; }
    public decimal LaborCosts { get; set; }
    public decimal ShippingCosts { get; set; }
    public decimal CustomCharges { get; set; }

    public decimal JobRevenue { get; set; }
    public decimal SalesOrderRevenue { get; set; }
    public decimal OtherRevenue { get; set; }

    public int InventoryCount { get; set; }
    public decimal InventoryValue { get; set; }

    public decimal PreviousPeriodRevenue { get; set; }
    public decimal PreviousPeriodProfit { get; set; }
    public decimal RevenueChangePercent { get; set; }
    public decimal ProfitChangePercent { get; set; }

    public List<JobDetailedBreakdown> Jobs { get; set; } = new();
    public List<SalesOrderDetailedBreakdown> SalesOrders { get; set; } = new();
    public List<StandaloneInvoiceBreakdown> StandaloneInvoices { get; set; } = new();

    public List<ProfitByCustomer> CustomerProfits { get; set; } = new();
    public List<ExpenseBreakdown> ExpenseBreakdown { get; set; } = new();
    public List<RevenueBreakdown> RevenueBreakdown { get; set; } = new();
    public List<FinancialPeriodData> PeriodData { get; set; } = new();
}

/// <summary>One job's cost and revenue, line by line.</summary>
public class JobDetailedBreakdown
{
    public int JobId { get; set; }
    public string? JobNumber { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime? CompletedDate { get; set; }
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// TotalCost and TotalRevenue sum these six stored amounts and never the detail lists below, so
    /// the lists and the totals can disagree if they are filled separately.
    /// </summary>
    public decimal LaborCost { get; set; }
    public decimal LaborRevenue { get; set; }
    public decimal MaterialCost { get; set; }
    public decimal MaterialRevenue { get; set; }
    public decimal CustomChargeCost { get; set; }
    public decimal CustomChargeRevenue { get; set; }

    /// <summary>
    /// For labor 400/600, material 200/300 and custom charges 50/100 (cost/revenue), TotalCost is
    /// 650, TotalRevenue 1000, Profit 350 and MarginPercent 35.
    /// </summary>
    public decimal TotalCost => LaborCost + MaterialCost + CustomChargeCost;
    public decimal TotalRevenue => LaborRevenue + MaterialRevenue + CustomChargeRevenue;
    public decimal Profit => TotalRevenue - TotalCost;
    /// <summary>
    /// Revenue of zero or less gives 0 instead of dividing by zero, so a job with costs but no
    /// revenue shows a negative Profit beside a 0 margin.
    /// </summary>
    public decimal MarginPercent => TotalRevenue > 0 ? Profit / TotalRevenue * 100 : 0;

    public List<JobLaborDetail> LaborDetails { get; set; } = new();
    public List<JobMaterialDetail> MaterialDetails { get; set; } = new();
    public List<JobCustomChargeDetail> CustomChargeDetails { get; set; } = new();
}

public class JobLaborDetail
{
    public string EmployeeName { get; set; } = string.Empty;
    public string LaborRateName { get; set; } = string.Empty;
    public decimal Hours { get; set; }
    public decimal EmployeeCost { get; set; }
    public decimal CustomerRate { get; set; }
    /// <summary>
    /// Defaults to 1, so a row with no factor set costs its plain hourly wage. For example, 8 hours
    /// at 25 with factor 1.3 costs 260, while revenue at rate 60 is 480, because the factor never
    /// touches revenue.
    /// </summary>
    public decimal OverheadFactor { get; set; } = 1m;
    public DateTime? WorkDate { get; set; }
    public decimal TotalCost => Hours * EmployeeCost * OverheadFactor;
    public decimal TotalRevenue => Hours * CustomerRate;
}

public class JobMaterialDetail
{
    public string ItemName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Quantity is a whole number, so a fractional amount of a material cannot be expressed here.
    /// </summary>
    public decimal TotalCost => Quantity * UnitCost;
    public decimal TotalRevenue => Quantity * UnitPrice;
}

public class JobCustomChargeDetail
{
    /// <summary>
    /// Unlike the other detail rows, this one has no quantity and no computed totals; Cost and
    /// Price are used as they stand.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public decimal Price { get; set; }
}

/// <summary>One completed or delivered sales order's cost and revenue.</summary>
public class SalesOrderDetailedBreakdown
{
    public int SalesOrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal TotalRevenue { get; set; }
    public decimal MaterialCost { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// IsPaid and OutstandingBalance are stored values; nothing here derives them from AmountPaid
    /// and TotalRevenue.
    /// </summary>
    public bool IsPaid { get; set; }
    public decimal OutstandingBalance { get; set; }
    /// <summary>
    /// Subtracts material cost only, since no other cost is held for a sales order. For example,
    /// revenue 500 and material 300 give Profit 200 and MarginPercent 40.
    /// </summary>
    public decimal Profit => TotalRevenue - MaterialCost;
    public decimal MarginPercent => TotalRevenue > 0 ? Profit / TotalRevenue * 100 : 0;
    public List<SalesOrderItemDetail> ItemDetails { get; set; } = new();
}

public class SalesOrderItemDetail
{
    public string ItemName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalCost => Quantity * UnitCost;
    public decimal TotalRevenue => Quantity * UnitPrice;
}

/// <summary>One standalone invoice (no job, no sales order); it carries no cost.</summary>
public class StandaloneInvoiceBreakdown
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal TotalRevenue { get; set; }
    public bool IsPaid { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal OutstandingBalance { get; set; }
    /// <summary>
    /// With no cost held, Profit is the whole TotalRevenue.
    /// </summary>
    public decimal Profit => TotalRevenue;
}
