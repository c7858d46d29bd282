namespace Flex.ViewModels.Reports;

// Persists the user's last tag selection + chart type so the report's default
// state is reproducible across sessions. Colors are kept here keyed by tag id.
public sealed class RevenueByTagPreferences
{
    // Tag ids the user has selected. Empty list = use the default selection.
    public List<int> TagIds { get; set; } = new();

    // Per-tag color overrides keyed by tag id.
    public Dictionary<int, string> Colors { get; set; } = new();

    // "bar" or "pie". Default "bar".
    public string ChartType { get; set; } = ChartBar;

    // Whether the synthesized "Other" row contributes to the chart.
    public bool IncludeOther { get; set; } = true;

    /// <summary>
    /// ChartType holds one of these two values and defaults to ChartBar.
    /// </summary>
    public const string ChartBar = "bar";
    public const string ChartPie = "pie";
}

// Per-tag breakdown row bound to the report. The synthesized "Other" row uses
// TagId=null + IsOther=true.
public sealed class RevenueByTagRow
{
    // Null when this row is the synthesized "Other" bucket.
    public int? TagId { get; set; }

    // True only on the synthesized "Other" row. Keeps display logic clean and
    // avoids matching on Name strings.
    public bool IsOther { get; set; }

    public string Name { get; set; } = string.Empty;

    // Resolved color as a hex string.
    public string Color { get; set; } = string.Empty;

    public decimal InvoiceTotal { get; set; }
    /// <summary>
    /// InvoiceTotal, Collected and Outstanding are each given as separate values. None is computed
    /// from the others here.
    /// </summary>
    public decimal Collected { get; set; }
    public decimal Outstanding { get; set; }
    public int InvoiceCount { get; set; }
}

// Tag selector entry passed to the view.
public sealed class RevenueByTagOption
{
    public int TagId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? TagColorHex { get; set; }
    /// <summary>
    /// Separate from TagColorHex, which may be null.
    /// </summary>
    public string DefaultColor { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public decimal InvoiceTotal { get; set; }
    public int InvoiceCount { get; set; }
}

// Top-level report shape passed to the view: chart-bound rows, selector
// options, the preferences in effect, and whether the default selection was used.
public sealed class RevenueByTagReport
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool UsingDefaultSelection { get; set; }

    public bool HasSavedPreferences { get; set; }

    public List<RevenueByTagRow> Rows { get; set; } = new();

    // All tags in the org for the chip filter.
    public List<RevenueByTagOption> AvailableTags { get; set; } = new();

    // Sum of the non-Other rows' invoice totals.
    public decimal ShownTagsTotal => Rows.Where(r => !r.IsOther).Sum(r => r.InvoiceTotal);

    public bool HasOverlap { get; set; }

    public RevenueByTagPreferences Preferences { get; set; } = new();

    // Baseline row across all invoices in the date range, regardless of tags.
    public RevenueByTagRow AllInvoices { get; set; } = new() { Name = "All invoices" };
}
