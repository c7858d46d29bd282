/*
 * Builds a per-lead-source report for one organization over an inclusive date range, plus CSV
 * export. GetReportAsync loads the organization's non-deleted lead sources, counts customers
 * created in the period, and takes counted invoices from RevenueByTagService. Each invoice is
 * attributed through its customer's current lead source. Customers and invoices whose source is
 * missing, deleted or not in the loaded set fall into a shared No source row. Every count and
 * amount is also added to the report total. ToCsv turns the finished report into comma-separated
 * lines, each ending in CRLF.
 */
using System.Globalization;
using System.Text;
using Flex.Data;
using Flex.ViewModels.Reports;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class LeadSourceReportService(ApplicationDbContext context) : ILeadSourceReportService
{
    public const string NoSourceName = "No source";
    private const string Crlf = "\r\n";

    public async Task<LeadSourceReport> GetReportAsync(int organizationId, DateTime startDate, DateTime endDate, CancellationToken ct = default)
    {
        var start = startDate.Date;
        // Adding one day to the end date's midnight makes the end day fully included, whatever its
        // time of day.
        var endExclusive = endDate.Date.AddDays(1);

        var sources = await context.LeadSources.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name)
            .Select(s => new { s.Id, s.Name, s.IsActive })
            .ToListAsync(ct);
        // Only ids in this set can get their own row; any other lead source id is treated as no
        // source.
        var live = sources.Select(s => s.Id).ToHashSet();

        // New customers, bucketed by lead source (missing/removed ⇒ No source).
        var leadSourceIds = await context.Customers.AsNoTracking().IgnoreQueryFilters()
            .Where(c => c.OrganizationId == organizationId && !c.IsDeleted
                && c.CreatedDate >= start && c.CreatedDate < endExclusive)
            .Select(c => c.LeadSourceId)
            .ToListAsync(ct);
        // Revenue, with Revenue by Tag's definition and date basis (see Flex.Services.RevenueByTagService).
        var counted = await RevenueByTagService.LoadCountedInvoicesAsync(context, organizationId, startDate, endDate, ct);

        // Maps an id to itself when it is a live source and to null otherwise, so deleted or
        // foreign sources land in No source.
        int? Key(int? leadSourceId) => leadSourceId.HasValue && live.Contains(leadSourceId.Value) ? leadSourceId.Value : null;
        var customerIds = counted.Where(i => i.CustomerId.HasValue).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // The lookup is skipped when no counted invoice has a customer. Invoices whose customer is
        // not found keep a null key below.
        var invoiceLeadSource = customerIds.Count == 0
            ? new Dictionary<int, int?>()
            : await context.Customers.AsNoTracking().IgnoreQueryFilters()
                .Where(c => c.OrganizationId == organizationId && customerIds.Contains(c.Id))
                .Select(c => new { c.Id, c.LeadSourceId })
                .ToDictionaryAsync(c => c.Id, c => c.LeadSourceId, ct);

        // Keys are nullable so that RowFor can look up the output of Key directly.
        var rows = sources.ToDictionary(s => (int?)s.Id, s => new LeadSourceReportRow { LeadSourceId = s.Id, Name = s.Name, IsActive = s.IsActive });
        var noSource = new LeadSourceReportRow { Name = NoSourceName, IsNoSource = true };

        LeadSourceReportRow RowFor(int? sourceId) =>
            sourceId is { } id && rows.TryGetValue(id, out var found) ? found : noSource;

        var report = new LeadSourceReport { StartDate = start, EndDate = endDate.Date };

        foreach (var leadSourceId in leadSourceIds)
        {
            RowFor(Key(leadSourceId)).NewCustomers++;
            report.Total.NewCustomers++;
        }

        // Per-row sets count each customer once, however many invoices they have. Each customer id
        // resolves to a single row, so summing the set sizes for the total does not double-count.
        var invoicedCustomers = new Dictionary<LeadSourceReportRow, HashSet<int>>();
        foreach (var invoice in counted)
        {
            int? key = null;
            if (invoice.CustomerId is { } customerId && invoiceLeadSource.TryGetValue(customerId, out var leadSourceId))
                key = Key(leadSourceId);

            var row = RowFor(key);
            Add(row, invoice);
            Add(report.Total, invoice);
            if (invoice.CustomerId is { } id)
            {
                if (!invoicedCustomers.TryGetValue(row, out var set)) invoicedCustomers[row] = set = [];
                set.Add(id);
            }
        }
        foreach (var (row, set) in invoicedCustomers) row.CustomersInvoiced = set.Count;
        report.Total.CustomersInvoiced = invoicedCustomers.Values.Sum(s => s.Count);

        // Inactive sources stay in the report only if they have new customers or invoices. The No
        // source row is always appended last, even when it is all zeros.
        report.Rows = sources.Select(s => rows[s.Id]).Where(r => r.IsActive || HasNumbers(r)).ToList();
        report.Rows.Add(noSource);
        return report;
    }

    private static bool HasNumbers(LeadSourceReportRow r) => r.NewCustomers > 0 || r.InvoiceCount > 0;

    private static void Add(LeadSourceReportRow row, RevenueByTagService.CountedInvoice invoice)
    {
        row.InvoiceCount++;
        row.InvoicedRevenue += invoice.Total;
        row.Outstanding += invoice.Outstanding;
        // Collected is what has been paid so far; for example, a total of 100 with 30 outstanding
        // adds 70.
        row.Collected += invoice.Total - invoice.Outstanding;
    }

    public string ToCsv(LeadSourceReport report)
    {
        var sb = new StringBuilder();
        Row(["Lead source", "New customers", "Customers invoiced", "Invoices", "Invoiced revenue", "Collected", "Outstanding"]);
        foreach (var row in report.Rows)
            Add(row.IsActive || row.IsNoSource ? row.Name : row.Name + " (inactive)", row);
        Add("Total", report.Total);
        Row([]);
        // The blank row separates the data rows from this one-cell explanatory footer.
        Row([RevenueByTagService.Text($"Period {report.StartDate:yyyy-MM-dd} to {report.EndDate:yyyy-MM-dd}. New customers = customers created in the period. " +
            "Revenue = finalized invoices dated in the period (as in Revenue by Tag), by the customer's current lead source; " +
            "invoices without a customer are under No source.")]);
        return sb.ToString();

        void Row(string[] cells) => sb.Append(string.Join(",", cells)).Append(Crlf);

        void Add(string name, LeadSourceReportRow r) =>
            Row([RevenueByTagService.Text(name), I(r.NewCustomers), I(r.CustomersInvoiced), I(r.InvoiceCount),
                M(r.InvoicedRevenue), M(r.Collected), M(r.Outstanding)]);
    }

    /// <summary>
    /// Fixed two decimals with no group separator, so 1234.5 becomes "1234.50" and never adds a
    /// comma to the CSV row.
    /// </summary>
    internal static string M(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    internal static string I(int n) => n.ToString(CultureInfo.InvariantCulture);
}
