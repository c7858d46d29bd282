namespace Flex.ViewModels.Reports;

// Lead-source attribution report.
public sealed class LeadSourceReport
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<LeadSourceReportRow> Rows { get; set; } = new();
    /// <summary>
    /// This row also has a null LeadSourceId, but IsNoSource is false. Use IsNoSource, not the id,
    /// to find the catch-all row.
    /// </summary>
    public LeadSourceReportRow Total { get; set; } = new() { Name = "Total" };
}

public sealed class LeadSourceReportRow
{
    // Null LeadSourceId indicates the catch-all bucket — customers with no
    // attribution.
    public int? LeadSourceId { get; set; }

    // UI hint for the null-id bucket so the view does not need to compare ids.
    public bool IsNoSource { get; set; }

    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so rows that never set it read as active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public int NewCustomers { get; set; }
    public int CustomersInvoiced { get; set; }
    public int InvoiceCount { get; set; }
    public decimal InvoicedRevenue { get; set; }
    public decimal Collected { get; set; }
    public decimal Outstanding { get; set; }
}
