/*
 * Builds a revenue-by-tag report for one organization and date range, and stores each user's
 * choices for it. Invoices with a counted status are loaded with computed totals. Each invoice is
 * attributed to its job's live tags, or else its customer's, and summed per tag. The selected tags
 * become rows, with an optional "Other" row and a row counting every invoice once. Preferences are
 * kept as JSON keyed by tag sync id and turned into numeric ids when read. Sanitize filters them
 * to live tags on read, on save and again while building the report. ToCsv renders a built report,
 * and the injected context is the only shared state.
 */
namespace Flex.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Flex.Data;
    using Flex.Models;
    using Flex.ViewModels.Reports;
    using Microsoft.EntityFrameworkCore;

    public class RevenueByTagService : IRevenueByTagService
    {
        /// <summary>
        /// Key of the UserReportPreferences rows that hold this report's settings; rows saved under
        /// a different value are not found by the lookups below.
        /// </summary>
        public const string ReportKey = "revenue-by-tag";

        /// <summary>
        /// Size of the default selection, which takes only tags that have at least one invoice in
        /// the period.
        /// </summary>
        public const int DefaultTagCount = 8;

        /// <summary>
        /// Applied by Sanitize after dropping dead and duplicate ids, so the first 50 remaining ids
        /// in the given order are kept.
        /// </summary>
        public const int MaxSelectedTags = 50;

        public const string OtherName = "Other / untagged";

        public const string OtherColor = "#adb5bd";

        /// <summary>
        /// Fallback colors for tags without a valid color of their own.
        /// </summary>
        public static readonly IReadOnlyList<string> Palette = new[]
        {
            "#0d6efd", "#198754", "#ffc107", "#dc3545", "#0dcaf0",
            "#6610f2", "#d63384", "#fd7e14", "#20c997", "#6f42c1",
        };

        /// <summary>
        /// Invoice statuses counted by this report.
        /// </summary>
        public static readonly IReadOnlyList<InvoiceStatus> CountedStatuses = new[]
        {
            InvoiceStatus.Paid,
            InvoiceStatus.Sent,
            InvoiceStatus.Viewed,
            InvoiceStatus.PartiallyPaid,
            InvoiceStatus.Overdue,
            InvoiceStatus.Outstanding,
        };

        /// <summary>
        /// Accepts only '#' followed by exactly six hex digits, so shorthand forms such as "#abc"
        /// and named colors are rejected for both tag colors and saved colors.
        /// </summary>
        private static readonly Regex ColorPattern = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading, so stored JSON
        /// uses keys such as "tags", "colors", "chart" and "other".
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

        /// <summary>
        /// Line ending written after every CSV line, including the blank separator line.
        /// </summary>
        private const string Crlf = "\r\n";

        private readonly ApplicationDbContext _context;

        public RevenueByTagService(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Reads the viewer's saved preferences first and passes them to the other overload. A
        /// null, empty or unknown user, or unreadable JSON, yields null, so the default selection
        /// is used and HasSavedPreferences is false.
        /// </summary>
        public async Task<RevenueByTagReport> GetReportAsync(int organizationId, string userId, DateTime startDate, DateTime endDate, CancellationToken ct = default)
        {
            var saved = await GetPreferencesAsync(organizationId, userId, ct);
            var report = await GetReportAsync(organizationId, startDate, endDate, saved, ct);
            report.HasSavedPreferences = saved != null;

            return report;
        }

        /// <summary>
        /// Shared by the normal report screen (viewer's saved choices) and callers
        /// that pass their own preferences, so both compute an identical report.
        /// </summary>
        public async Task<RevenueByTagReport> GetReportAsync(int organizationId, DateTime startDate, DateTime endDate, RevenueByTagPreferences? preferences, CancellationToken ct = default)
        {
            var invoices = await LoadCountedInvoicesAsync(_context, organizationId, startDate, endDate, ct);

            // Deleted tags are left out but inactive ones stay, so they still attract revenue and
            // appear in the picker with IsActive passed through.
            var liveTags = await _context.Tags.AsNoTracking()
                .Where(t => t.OrganizationId == organizationId && !t.IsDeleted)
                .Select(t => new { t.Id, t.Name, t.ColorHex, t.IsActive })
                .ToListAsync(ct);
            // Used to drop links to deleted tags and to limit caller-supplied preferences to this
            // organization's tags.
            var liveTagIds = liveTags.Select(t => t.Id).ToHashSet();

            // When no invoice has a job, the JobTags query is skipped and an empty list is used
            // instead.
            var jobIds = invoices.Where(i => i.JobId.HasValue).Select(i => i.JobId!.Value).Distinct().ToList();
            var jobTagRows = jobIds.Count == 0
                ? new List<(int JobId, int TagId)>()
                : (await _context.JobTags.AsNoTracking()
                    .Where(jt => jt.OrganizationId == organizationId && jobIds.Contains(jt.JobId))
                    .Select(jt => new { jt.JobId, jt.TagId })
                    .ToListAsync(ct))
                  .Select(x => (x.JobId, x.TagId)).ToList();

            var customerIds = invoices.Where(i => i.CustomerId.HasValue).Select(i => i.CustomerId!.Value).Distinct().ToList();
            var customerTagRows = customerIds.Count == 0
                ? new List<(int CustomerId, int TagId)>()
                : (await _context.CustomerTags.AsNoTracking()
                    .Where(ctg => ctg.OrganizationId == organizationId && customerIds.Contains(ctg.CustomerId))
                    .Select(ctg => new { ctg.CustomerId, ctg.TagId })
                    .ToListAsync(ct))
                  .Select(x => (x.CustomerId, x.TagId)).ToList();

            // A job or customer whose links all point at deleted tags is absent from these
            // dictionaries, so it counts as untagged.
            var jobTags = Index(jobTagRows, liveTagIds);
            var customerTags = Index(customerTagRows, liveTagIds);

            // Attribute each invoice once: via its job, else via its customer.
            // An invoice with no tagged counterparty stays unclassified and lands
            // in "Other / untagged".
            var facts = invoices.Select(i =>
            {
                decimal total = i.Total;
                decimal outstanding = i.Outstanding;
                HashSet<int>? tags = null;
                // Job tags win only when the job has at least one live tag. For example, a job
                // with no live tags whose customer carries tag 3 gives the invoice the tag set
                // {3}.
                if (i.JobId.HasValue && jobTags.TryGetValue(i.JobId.Value, out var jt) && jt.Count > 0)
                    tags = jt;
                else if (i.CustomerId.HasValue && customerTags.TryGetValue(i.CustomerId.Value, out var ct2) && ct2.Count > 0)
                    tags = ct2;

                // An empty set marks the invoice as untagged; it still counts in AllInvoices and,
                // when included, in Other.
                return new InvoiceFact(total, outstanding, tags ?? new HashSet<int>());
            }).ToList();

            // An invoice tagged {1, 2} adds its full total to both rows, so per-tag totals can sum
            // to more than the real revenue.
            var perTag = new Dictionary<int, RevenueByTagRow>();
            foreach (var f in facts)
                foreach (var tagId in f.Tags)
                {
                    if (!perTag.TryGetValue(tagId, out var row))
                        perTag[tagId] = row = new RevenueByTagRow { TagId = tagId };
                    Add(row, f);
                }

            // Applied even to preferences that were already cleaned, because callers of this
            // overload may pass ids from another organization or for deleted tags.
            var preferencesForReport = Sanitize(preferences, liveTagIds);

            // Every live tag becomes an option; tags without invoices get zero total and count.
            var available = liveTags
                .Select(t => new RevenueByTagOption
                {
                    TagId = t.Id,
                    Name = t.Name,
                    TagColorHex = t.ColorHex,
                    DefaultColor = DefaultColor(t.Id, t.ColorHex),
                    IsActive = t.IsActive,
                    InvoiceTotal = perTag.TryGetValue(t.Id, out var trow) ? trow.InvoiceTotal : 0m,
                    InvoiceCount = perTag.TryGetValue(t.Id, out var crow) ? crow.InvoiceCount : 0,
                })
                // The tags that carry the most revenue first, so the order decides
                // what the picker offers without searching.
                .OrderByDescending(o => o.InvoiceTotal)
                .ThenByDescending(o => o.InvoiceCount)
                .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty selection means none was saved, so start from the default:
            // the top tags that have invoices.
            var usingDefault = preferencesForReport.TagIds.Count == 0;
            // Example default: tags A (500, two invoices), B (0, none) and C (300, one invoice)
            // give A then C; B is skipped because it has no invoices.
            var chosenIds = usingDefault
                ? available.Where(o => o.InvoiceCount > 0).Take(DefaultTagCount).Select(o => o.TagId).ToList()
                : preferencesForReport.TagIds;

            var selectedSet = chosenIds.ToHashSet();

            // TagIds stay empty under the default selection. Returning these preferences to
            // SavePreferencesAsync then stores no tag ids rather than freezing the current top
            // tags.
            var report = new RevenueByTagReport
            {
                StartDate = startDate.Date,
                EndDate = endDate.Date,
                AvailableTags = available,
                UsingDefaultSelection = usingDefault,
                Preferences = new RevenueByTagPreferences
                {
                    TagIds = usingDefault ? new List<int>() : chosenIds.ToList(),
                    Colors = preferencesForReport.Colors,
                    ChartType = preferencesForReport.ChartType,
                    IncludeOther = preferencesForReport.IncludeOther,
                },
            };

            // Every chosen id is found here, because Sanitize limited the chosen ids to liveTagIds
            // and available holds one option per live tag.
            var byId = available.ToDictionary(o => o.TagId);

            foreach (var tagId in chosenIds)
            {
                var option = byId[tagId];
                // A selected tag with no invoices in the period still gets a row, with all amounts
                // zero.
                var row = perTag.TryGetValue(tagId, out var r) ? r : new RevenueByTagRow { TagId = tagId };
                row.Name = option.Name;
                // A saved color for the tag wins; otherwise the tag's own color or its palette
                // color is used.
                row.Color = preferencesForReport.Colors.TryGetValue(tagId, out var c) ? c : option.DefaultColor;
                report.Rows.Add(row);
            }

            // Sorted before Other is appended, so Other always stays last.
            report.Rows = report.Rows
                .OrderByDescending(r => r.InvoiceTotal)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (preferencesForReport.IncludeOther)
            {
                var other = new RevenueByTagRow { Name = OtherName, Color = OtherColor, IsOther = true };
                // Collects every invoice with no selected tag, untagged ones included. With
                // selection {1}, an invoice tagged {2} lands here, while one tagged {1, 2} does
                // not.
                foreach (var f in facts.Where(f => f.Tags.Overlaps(selectedSet) == false))
                    Add(other, f);
                report.Rows.Add(other);
            }

            // Each invoice is added exactly once, whatever its tags, giving the true period total.
            foreach (var f in facts)
                Add(report.AllInvoices, f);

            // True when some invoice carries two or more selected tags, the case in which the
            // shown rows double count.
            report.HasOverlap = facts.Any(f => f.Tags.Count(selectedSet.Contains) > 1);

            return report;
        }

        /// <summary>
        /// Static and given the context explicitly, so it can run on a context other than this
        /// service's own.
        /// </summary>
        internal static async Task<List<CountedInvoice>> LoadCountedInvoicesAsync(
            ApplicationDbContext context,
            int organizationId,
            DateTime startDate,
            DateTime endDate,
            CancellationToken ct)
        {
            // Time of day is dropped and the end is made exclusive at the next midnight. An end
            // date with a time in the afternoon still includes every invoice dated that day.
            var start = startDate.Date;
            var end = endDate.Date;
            var endExclusive = end.AddDays(1);
            // Copied to a List so the Contains call below can be turned into an IN filter by the
            // query provider.
            var counted = CountedStatuses.ToList();

            // Consolidated invoices and invoices merged into one are both skipped. Ownership is
            // checked through the job, else the sales order, else a standalone invoice's own
            // organization.
            var invoices = await context.Invoices.AsNoTracking()
                .Where(i => !i.IsConsolidatedInvoice && i.ConsolidatedIntoInvoiceId == null)
                .Where(i =>
                    (i.Job != null && i.Job.OrganizationId == organizationId) ||
                    (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId) ||
                    (i.IsStandalone && i.JobId == null && i.SalesOrderId == null && i.OrganizationId == organizationId))
                .Where(i => counted.Contains(i.Status))
                .Where(i => i.InvoiceDate >= start && i.InvoiceDate < endExclusive)
                .Select(i => new
                {
                    i.Id,
                    i.JobId,
                    i.Status,
                    i.Subtotal,
                    i.TaxableSubtotal,
                    i.TaxAmountOverride,
                    i.TaxRate,
                    i.AmountPaid,
                    i.StoreCreditApplied,
                    CustomerId = i.CustomerId
                        ?? (i.Job != null ? (int?)i.Job.CustomerId : null)
                        ?? (i.SalesOrder != null ? (int?)i.SalesOrder.CustomerId : null),
                })
                .ToListAsync(ct);

            return invoices.Select(i =>
            {
                decimal total = InvoiceTotal(i.Subtotal, i.TaxableSubtotal, i.TaxAmountOverride, i.TaxRate);
                // A Paid invoice always has zero outstanding. Otherwise it is total minus paid
                // minus store credit, which can go negative on overpayment. For example, 110 - 50
                // - 10 = 50.
                decimal outstanding = i.Status == InvoiceStatus.Paid
                    ? 0m
                    : total - i.AmountPaid - i.StoreCreditApplied;

                return new CountedInvoice(i.Id, i.JobId, total, outstanding, i.CustomerId);
            }).ToList();
        }

        /// <summary>
        /// Collected is derived as Total minus Outstanding, so a Paid invoice counts its whole
        /// total as collected.
        /// </summary>
        private static void Add(RevenueByTagRow row, InvoiceFact f)
        {
            row.InvoiceTotal += f.Total;
            row.Outstanding += f.Outstanding;
            row.Collected += f.Total - f.Outstanding;
            row.InvoiceCount++;
        }

        /// <summary>
        /// Subtotal plus tax: the override when set, else the tax rate applied to
        /// the taxable subtotal (the full subtotal when none is recorded), rounded
        /// to cents.
        /// </summary>
        private static decimal InvoiceTotal(decimal subtotal, decimal? taxableSubtotal, decimal? taxOverride, decimal taxRate)
        {
            // Example: subtotal 100, no taxable subtotal, rate 8.25 gives 100 × 0.0825 = 8.25 and
            // a total of 108.25. A tax override of 0 means no tax at all, regardless of rate.
            return subtotal + (taxOverride ?? Math.Round((taxableSubtotal ?? subtotal) * (taxRate / 100m), 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Groups (entity, tag) rows by entity, keeping only live tags.
        /// </summary>
        internal static Dictionary<int, HashSet<int>> Index(IEnumerable<(int EntityId, int TagId)> rows, HashSet<int> liveTags)
        {
            // Links to deleted tags are removed before grouping, so an entity left with no live
            // tags gets no entry at all.
            return rows
                .Where(r => liveTags.Contains(r.TagId))
                .GroupBy(r => r.EntityId)
                .ToDictionary(g => g.Key, g => g.Select(r => r.TagId).ToHashSet());
        }

        /// <summary>
        /// A tag's color, or the palette entry that replaces it. Deterministic on
        /// the id so repeat visits do not reshuffle the chart.
        /// </summary>
        public static string DefaultColor(int tagId, string? tagColorHex)
        {
            // Lowercased so the same color always compares and renders identically.
            if (tagColorHex != null && ColorPattern.IsMatch(tagColorHex))
                return tagColorHex.ToLowerInvariant();

            // Example: tag 13 with no valid color gets 13 % 10 = 3, which is "#dc3545".
            return Palette[Math.Abs(tagId) % Palette.Count];
        }

        /// <summary>
        /// A null input becomes a default instance; null lists or maps become empty. Id order is
        /// kept, null or badly formed colors are dropped, and any chart type other than "pie", in
        /// any case, becomes "bar".
        /// </summary>
        private static RevenueByTagPreferences Sanitize(RevenueByTagPreferences? input, HashSet<int> liveTagIds)
        {
            input ??= new RevenueByTagPreferences();

            return new RevenueByTagPreferences
            {
                TagIds = (input.TagIds ?? new List<int>())
                    .Where(liveTagIds.Contains)
                    .Distinct()
                    .Take(MaxSelectedTags)
                    .ToList(),
                Colors = (input.Colors ?? new Dictionary<int, string>())
                    .Where(kv => liveTagIds.Contains(kv.Key) && kv.Value != null && ColorPattern.IsMatch(kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value.ToLowerInvariant()),
                ChartType = string.Equals(input.ChartType, "pie", StringComparison.OrdinalIgnoreCase) ? "pie" : "bar",
                IncludeOther = input.IncludeOther,
            };
        }

        /// <summary>Null when the user has no stored preferences for this report.</summary>
        public async Task<RevenueByTagPreferences?> GetPreferencesAsync(int organizationId, string? userId, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(userId))
                return null;

            var row = await _context.UserReportPreferences.AsNoTracking()
                .FirstOrDefaultAsync(p => p.UserId == userId && p.OrganizationId == organizationId && p.ReportKey == ReportKey, ct);

            if (row == null)
                return null;

            StoredPreferences? stored;
            // Malformed JSON is treated like no saved row, so the caller falls back to defaults.
            try { stored = System.Text.Json.JsonSerializer.Deserialize<StoredPreferences>(row.SettingsJson, Json); }
            catch (System.Text.Json.JsonException) { stored = null; }

            if (stored == null)
                return null;

            // Stored by tag sync id, returned as numeric ids. Anything that no
            // longer resolves to a live tag in this organization is dropped here,
            // which also keeps a saved choice from ever pointing at another
            // organization's tag.
            var syncIds = (stored.Tags ?? new List<Guid>()).Concat((stored.Colors ?? new Dictionary<Guid, string>()).Keys).Distinct().ToList();

            var tagsBySync = syncIds.Count == 0
                ? new Dictionary<Guid, int>()
                : await _context.Tags.AsNoTracking()
                    .Where(t => t.OrganizationId == organizationId && !t.IsDeleted && syncIds.Contains(t.SyncId))
                    .ToDictionaryAsync(t => t.SyncId, t => t.Id, ct);

            // Keeps the first valid color per resulting tag id, and a missing chart type becomes
            // "bar" before Sanitize normalizes everything against the resolved ids.
            return Sanitize(new RevenueByTagPreferences
            {
                TagIds = (stored.Tags ?? new List<Guid>())
                    .Where(tagsBySync.ContainsKey)
                    .Select(g => tagsBySync[g])
                    .Distinct()
                    .ToList(),
                Colors = (stored.Colors ?? new Dictionary<Guid, string>())
                    .Where(kv => tagsBySync.ContainsKey(kv.Key) && kv.Value != null && ColorPattern.IsMatch(kv.Value))
                    .GroupBy(kv => tagsBySync[kv.Key])
                    .ToDictionary(g => g.Key, g => g.First().Value.ToLowerInvariant()),
                ChartType = stored.Chart ?? "bar",
                IncludeOther = stored.Other,
            }, tagsBySync.Values.ToHashSet());
        }

        /// <summary>
        /// Throws when there is no user. Ids that are not live tags of this organization are
        /// dropped before anything is stored.
        /// </summary>
        public async Task<RevenueByTagPreferences> SavePreferencesAsync(int organizationId, string? userId, RevenueByTagPreferences preferences, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(userId))
                throw new ArgumentException("A user is required.", nameof(userId));

            var requested = (preferences?.TagIds ?? new List<int>()).Concat((preferences?.Colors ?? new Dictionary<int, string>()).Keys).Distinct().ToList();

            var tags = requested.Count == 0
                ? new Dictionary<int, Guid>()
                : await _context.Tags.AsNoTracking()
                    .Where(t => t.OrganizationId == organizationId && !t.IsDeleted && requested.Contains(t.Id))
                    .ToDictionaryAsync(t => t.Id, t => t.SyncId, ct);

            var clean = Sanitize(preferences, tags.Keys.ToHashSet());

            var stored = new StoredPreferences
            {
                Tags = clean.TagIds.Select(id => tags[id]).ToList(),
                Colors = clean.Colors.ToDictionary(kv => tags[kv.Key], kv => kv.Value),
                Chart = clean.ChartType,
                Other = clean.IncludeOther,
            };

            var json = System.Text.Json.JsonSerializer.Serialize(stored, Json);

            // Tracked on purpose, so setting SettingsJson below updates an existing row; otherwise
            // a new row is added, giving one row per user, organization and report.
            var row = await _context.UserReportPreferences
                .FirstOrDefaultAsync(p => p.UserId == userId && p.OrganizationId == organizationId && p.ReportKey == ReportKey, ct);

            if (row == null)
            {
                row = new UserReportPreference
                {
                    UserId = userId,
                    OrganizationId = organizationId,
                    ReportKey = ReportKey,
                };
                _context.UserReportPreferences.Add(row);
            }

            row.SettingsJson = json;
            // Stored in UTC.
            row.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            // Returns the cleaned preferences that were actually stored, in numeric id form.
            return clean;
        }

        /// <summary>
        /// Removes every matching row, so the next GetPreferencesAsync returns null and the report
        /// goes back to the default selection.
        /// </summary>
        public async Task ResetPreferencesAsync(int organizationId, string? userId, CancellationToken ct = default)
        {
            var rows = await _context.UserReportPreferences
                .Where(p => p.UserId == userId && p.OrganizationId == organizationId && p.ReportKey == ReportKey)
                .ToListAsync(ct);

            if (rows.Count == 0)
                return;

            _context.UserReportPreferences.RemoveRange(rows);
            await _context.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Writes the header, then each shown row (Other included), then the all-invoices row, then
        /// a blank line and an explanatory note.
        /// </summary>
        public string ToCsv(RevenueByTagReport report)
        {
            var sb = new System.Text.StringBuilder();
            Line(new[] { "Tag", "Invoices", "Invoice total", "Collected", "Outstanding" });

            foreach (var r in report.Rows)
                RowLine(r.Name, r);
            RowLine("All invoices (each counted once)", report.AllInvoices);

            Line();
            Line(Text($"Period {report.StartDate:yyyy-MM-dd} to {report.EndDate:yyyy-MM-dd}. Invoices are attributed to their job's tags, else their customer's tags; an invoice with several shown tags counts in each, so tag totals can exceed the all-invoices total."));

            return sb.ToString();

            // Joins cells without quoting; any cell that can contain a comma or quote must go
            // through Text first.
            void Line(params string[] cells) => sb.Append(string.Join(",", cells)).Append(Crlf);

            void RowLine(string name, RevenueByTagRow r) =>
                Line(Text(name), r.InvoiceCount.ToString(CultureInfo.InvariantCulture), Money(r.InvoiceTotal), Money(r.Collected), Money(r.Outstanding));
        }

        /// <summary>
        /// Prefixes an apostrophe to cells starting with =, +, -, @, tab or CR, so spreadsheets
        /// show them as text instead of evaluating them. Cells with a comma, quote, CR or LF are
        /// then quoted with inner quotes doubled, so a,"b" becomes "a,""b""".
        /// </summary>
        internal static string Text(string? value)
        {
            var cell = value ?? string.Empty;
            if (cell.Length > 0 && "=+-@\t\r".IndexOf(cell[0]) >= 0)
                cell = "'" + cell;
            if (cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return cell;
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Invariant culture with two decimals and no grouping, so 1234.5 becomes "1234.50"
        /// whatever the server's locale.
        /// </summary>
        internal static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Per-invoice amounts plus the live tag ids it was attributed to; the set is empty for
        /// untagged invoices.
        /// </summary>
        private sealed record InvoiceFact(decimal Total, decimal Outstanding, HashSet<int> Tags);

        /// <summary>
        /// An invoice in the period with its computed total and outstanding balance.
        /// </summary>
        internal sealed record CountedInvoice(
            int Id,
            int? JobId,
            decimal Total,
            decimal Outstanding,
            int? CustomerId);

        /// <summary>
        /// Shape of the saved JSON. A property missing from the JSON keeps its initializer value,
        /// but an explicit null replaces it, which is why the readers guard with ??.
        /// </summary>
        private sealed class StoredPreferences
        {
            public string? Chart { get; set; }

            public int V { get; set; } = 1;

            /// <summary>Tag sync ids, which stay stable across imports and restores; ids do not.</summary>
            public List<Guid> Tags { get; set; } = new();

            public Dictionary<Guid, string> Colors { get; set; } = new();

            /// <summary>
            /// Defaults to true, so saved JSON without an "other" key still shows the Other row.
            /// </summary>
            public bool Other { get; set; } = true;
        }
    }
}
