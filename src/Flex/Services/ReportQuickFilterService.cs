/*
 * Supplies the Reporting quick-filter chips from a fixed table of definitions, both the counts
 * that label them and the rows a chosen chip expands into. GetCountsAsync and GetResultsAsync both
 * go through LoadRowsAsync, which switches on the chip key to a filtered Invoice or Job query
 * scoped by organization id. The query runs in SQL, then sorting and the mapping to
 * ReportQuickFilterRow happen in memory. Invoice chips share InvoiceQuery and ToRow, and the
 * outstanding and overdue chips reuse ReceivablesRules for statuses and past-due days. Range chips
 * turn the start and end dates into a half-open day range, and "as of now" chips use the UTC date
 * or an asOf override.
 */
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The single source of truth for the Reporting quick-filter chips (Dashboard &amp; Reporting v1).
/// Both the counts that label the chips and the rows a chip expands into run through here, so the
/// numbers a user clicks always equal the rows the chip lists. Every method takes the organization
/// id explicitly and scopes every query to it (multi-tenant safety - callers resolve the org).
/// </summary>
public class ReportQuickFilterService : IReportQuickFilterService
{
    // Stable keys for the v1 chip set.
    public const string OutstandingInvoices = "outstanding-invoices";
    /// <summary>
    /// Find hands back the canonical Key from Definitions, and LoadRowsAsync switches on these same
    /// constants, so a new key needs both a definition and a switch arm or it silently yields no
    /// rows.
    /// </summary>
    public const string OverdueInvoices = "overdue-invoices";
    public const string PaidInvoices = "paid-invoices";
    public const string DraftInvoices = "draft-invoices";
    public const string CompletedNotInvoiced = "completed-not-invoiced";
    public const string OpenEstimates = "open-estimates";
    public const string JobsInProgress = "jobs-in-progress";
    public const string CancelledJobs = "cancelled-jobs";

    /// <summary>
    /// Used by OpenEstimates; the array Contains is turned by EF Core into an IN filter in SQL.
    /// </summary>
    private static readonly JobStatus[] EstimateStatuses =
    {
        JobStatus.Draft, JobStatus.InspectionInProgress, JobStatus.Estimated, JobStatus.AwaitingOptionSelection
    };

    /// <summary>
    /// This order is the order GetCountsAsync returns counts in. Description is only copied onto
    /// results, not onto counts.
    /// </summary>
    private static readonly IReadOnlyList<ReportQuickFilterDefinition> Definitions = new[]
    {
        new ReportQuickFilterDefinition
        {
            // An AsOfNow chip's query ignores the start and end dates.
            // ReportQuickFilterCsv.FileName also branches on AsOfNow to pick the as-of date or the
            // range for the file name.
            Key = OutstandingInvoices, Label = "Outstanding invoices", Kind = ReportQuickFilterKind.Invoice, AsOfNow = true,
            Description = "Sent, viewed, partially paid, overdue or outstanding invoices with a balance due above zero, as of today. Drafts, paid and cancelled invoices and invoices merged into a consolidated invoice are excluded. Same rule as the Receivables Aging total."
        },
        new ReportQuickFilterDefinition
        {
            Key = OverdueInvoices, Label = "Overdue invoices", Kind = ReportQuickFilterKind.Invoice, AsOfNow = true,
            Description = "Outstanding invoices whose due date is before today. Same rule as the Receivables Aging \"Past Due\" figure."
        },
        new ReportQuickFilterDefinition
        {
            Key = PaidInvoices, Label = "Paid invoices", Kind = ReportQuickFilterKind.Invoice, AsOfNow = false,
            Description = "Invoices with status Paid whose paid date (or invoice date when no paid date was recorded) falls in the report date range."
        },
        new ReportQuickFilterDefinition
        {
            Key = DraftInvoices, Label = "Draft / unsent invoices", Kind = ReportQuickFilterKind.Invoice, AsOfNow = true,
            Description = "Invoices still in Draft (never finalized or sent), as of today."
        },
        new ReportQuickFilterDefinition
        {
            Key = CompletedNotInvoiced, Label = "Completed, not invoiced", Kind = ReportQuickFilterKind.Job, AsOfNow = true,
            Description = "Jobs with status Completed that have no finalized invoice (only draft or cancelled invoices, or none), as of today."
        },
        new ReportQuickFilterDefinition
        {
            Key = OpenEstimates, Label = "Open estimates", Kind = ReportQuickFilterKind.Job, AsOfNow = true,
            Description = "Jobs still at the estimate stage (Draft, Inspection In Progress, Estimated or Awaiting Option Selection) - not yet scheduled or cancelled - as of today."
        },
        new ReportQuickFilterDefinition
        {
            Key = JobsInProgress, Label = "Jobs in progress", Kind = ReportQuickFilterKind.Job, AsOfNow = true,
            Description = "Jobs with status In Progress, as of today."
        },
        new ReportQuickFilterDefinition
        {
            Key = CancelledJobs, Label = "Cancelled jobs", Kind = ReportQuickFilterKind.Job, AsOfNow = false,
            Description = "Jobs with status Cancelled last modified in the report date range (same rule as the Losses \"Cancelled Jobs\" count)."
        }
    };

    /// <summary>
    /// Every query built on it uses AsNoTracking, so the loaded entities are read-only snapshots
    /// for mapping.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public ReportQuickFilterService(ApplicationDbContext context)
    {
        _context = context;
    }

    public IReadOnlyList<ReportQuickFilterDefinition> Filters => Definitions;

    /// <summary>
    /// A null or whitespace key gives null. Otherwise matching trims the key and ignores case, so "
    /// Paid-Invoices " finds "paid-invoices".
    /// </summary>
    public ReportQuickFilterDefinition? Find(string key) =>
        string.IsNullOrWhiteSpace(key)
            ? null
            : Definitions.FirstOrDefault(d => string.Equals(d.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Invoice chips require invoice view permission; job chips require job view permission.
    /// A user can see the other chips in the strip but not load rows they may not view.
    /// </summary>
    public static string RequiredPermission(ReportQuickFilterKind kind) => kind switch
    {
        ReportQuickFilterKind.Invoice => "ViewInvoices",
        _ => "ViewJobs"
    };

    /// <summary>
    /// With include null every definition is counted. Each chip loads its full row list through
    /// LoadRowsAsync and counts it, awaiting one chip at a time on the single context, so a label
    /// equals the rows GetResultsAsync lists for the same inputs.
    /// </summary>
    public async Task<List<ReportQuickFilterCount>> GetCountsAsync(
        int organizationId,
        DateTime startDate,
        DateTime endDate,
        DateTime? asOf = null,
        Func<ReportQuickFilterDefinition, bool>? include = null)
    {
        var counts = new List<ReportQuickFilterCount>();
        foreach (var def in Definitions.Where(d => include == null || include(d)))
        {
            var rows = await LoadRowsAsync(def.Key, organizationId, startDate, endDate, Today(asOf));
            counts.Add(new ReportQuickFilterCount
            {
                Key = def.Key,
                Label = def.Label,
                Kind = def.Kind,
                AsOfNow = def.AsOfNow,
                Count = rows.Count
            });
        }

        return counts;
    }

    public async Task<ReportQuickFilterResult?> GetResultsAsync(
        int organizationId,
        string key,
        DateTime startDate,
        DateTime endDate,
        DateTime? asOf = null)
    {
        // An unknown key gives null, and the caller decides what to answer.
        var def = Find(key);
        if (def == null)
        {
            return null;
        }

        // Computed once so AsOfDate on the result is the same date the rows were evaluated at.
        var today = Today(asOf);
        // Start and end are stored as dates even for as-of chips, whose rows do not depend on
        // them.
        return new ReportQuickFilterResult
        {
            Key = def.Key,
            Label = def.Label,
            Kind = def.Kind,
            AsOfNow = def.AsOfNow,
            Description = def.Description,
            AsOfDate = today,
            StartDate = startDate.Date,
            EndDate = endDate.Date,
            Rows = await LoadRowsAsync(def.Key, organizationId, startDate, endDate, today)
        };
    }

    /// <summary>
    /// "As of now" chips always evaluate at the current date. The asOf parameter exists only so
    /// tests can pin the clock and stay deterministic.
    /// </summary>
    private static DateTime Today(DateTime? asOf) => (asOf ?? DateTime.UtcNow).Date;

    private Task<List<ReportQuickFilterRow>> LoadRowsAsync(
        string key,
        int organizationId,
        DateTime startDate,
        DateTime endDate,
        DateTime today)
    {
        // Inclusive calendar range turned half-open: an end of the 31st at 15:00 becomes midnight
        // of the next day, so the whole last day is included and time parts on either input do not
        // cut rows.
        var start = startDate.Date;
        var endExclusive = endDate.Date.AddDays(1);

        // PaidInvoices matches on PaidDate, falling back to InvoiceDate, inside the range.
        // CompletedNotInvoiced keeps a completed job only if none of its invoices is past Draft or
        // Cancelled, so a job with no invoices qualifies. Any key without an arm yields an empty
        // list.
        return key switch
        {
            OutstandingInvoices => OutstandingInvoiceRowsAsync(organizationId, today, overdueOnly: false),
            OverdueInvoices => OutstandingInvoiceRowsAsync(organizationId, today, overdueOnly: true),
            PaidInvoices => InvoiceRowsAsync(
                InvoiceQuery(organizationId).Where(i => i.Status == InvoiceStatus.Paid &&
                                                       i.ConsolidatedIntoInvoiceId == null &&
                                                       (i.PaidDate ?? i.InvoiceDate) >= start &&
                                                       (i.PaidDate ?? i.InvoiceDate) < endExclusive),
                today),
            DraftInvoices => InvoiceRowsAsync(
                InvoiceQuery(organizationId).Where(i => i.Status == InvoiceStatus.Draft &&
                                                       i.ConsolidatedIntoInvoiceId == null),
                today),
            CompletedNotInvoiced => JobRowsAsync(
                JobQuery(organizationId).Where(j => j.Status == JobStatus.Completed &&
                                                   !j.Invoices.Any(i => i.Status != InvoiceStatus.Draft &&
                                                                       i.Status != InvoiceStatus.Cancelled))),
            OpenEstimates => JobRowsAsync(
                JobQuery(organizationId).Where(j => EstimateStatuses.Contains(j.Status))),
            JobsInProgress => JobRowsAsync(
                JobQuery(organizationId).Where(j => j.Status == JobStatus.InProgress)),
            CancelledJobs => JobRowsAsync(
                JobQuery(organizationId).Where(j => j.Status == JobStatus.Cancelled &&
                                                   j.ModifiedDate >= start &&
                                                   j.ModifiedDate < endExclusive)),
            _ => Task.FromResult(new List<ReportQuickFilterRow>())
        };
    }

    /// <summary>
    /// The job and sales order customers are included because ToRow falls back to them when the
    /// invoice has no customer of its own.
    /// </summary>
    private IQueryable<Invoice> InvoiceQuery(int organizationId) =>
        _context.Invoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Where(i => i.OrganizationId == organizationId);

    private async Task<List<ReportQuickFilterRow>> OutstandingInvoiceRowsAsync(int organizationId, DateTime today, bool overdueOnly)
    {
        // BalanceDue is a computed property, so the status/tenant filters run in SQL and the
        // "remaining balance > 0" rule plus the overdue arithmetic run in memory on
        // the same entity values the receivables report uses. Read-time only - nothing is
        // recomputed or persisted here.
        var outstanding = await InvoiceQuery(organizationId)
            .Where(i => ReceivablesRules.OutstandingStatuses.Contains(i.Status) &&
                       i.ConsolidatedIntoInvoiceId == null)
            .ToListAsync();

        // Example: an invoice with balance 100 due five days ago has DaysPastDue 5 and appears in
        // both chips. One due today has 0 and appears only in the outstanding chip. Rows are
        // ordered most overdue first, then by invoice number.
        return outstanding.Where(i => i.BalanceDue > 0)
            .Where(i => !overdueOnly || ReceivablesRules.DaysPastDue(i, today) > 0)
            .OrderByDescending(i => ReceivablesRules.DaysPastDue(i, today))
            .ThenBy(i => i.InvoiceNumber)
            .Select(i => ToRow(i, today))
            .ToList();
    }

    private static async Task<List<ReportQuickFilterRow>> InvoiceRowsAsync(IQueryable<Invoice> query, DateTime today)
    {
        // Runs the caller's SQL filter, then sorts in memory with the newest paid date, or invoice
        // date when unpaid, first.
        var rows = await query.ToListAsync();
        return rows.OrderByDescending(i => i.PaidDate ?? i.InvoiceDate)
            .ThenBy(i => i.InvoiceNumber)
            .Select(i => ToRow(i, today))
            .ToList();
    }

    private static ReportQuickFilterRow ToRow(Invoice i, DateTime today)
    {
        // Customer is taken from the invoice, then its job, then its sales order. With none, the
        // name is "Unknown customer" and CustomerId is null.
        var customer = i.Customer ?? i.Job?.Customer ?? i.SalesOrder?.Customer;
        // Days overdue are only reported for outstanding statuses and are clamped at zero, so an
        // invoice due in three days (DaysPastDue -3) shows 0, and a paid or draft invoice shows 0.
        var isOutstandingStatus = ReceivablesRules.OutstandingStatuses.Contains(i.Status);
        // Paid adds store credit to cash paid. Balance is forced to 0 for Cancelled. SalesOrderId
        // is set only when there is no job, and JobNumber falls back to the order number, which
        // the CSV writes under "Job / Order #".
        return new ReportQuickFilterRow
        {
            Id = i.Id,
            Number = i.InvoiceNumber,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? "Unknown customer",
            JobId = i.JobId,
            SalesOrderId = i.JobId == null ? i.SalesOrderId : null,
            JobNumber = i.Job?.JobNumber ?? i.SalesOrder?.OrderNumber,
            InvoiceDate = i.InvoiceDate,
            DueDate = i.DueDate,
            PaidDate = i.PaidDate,
            Total = i.Total,
            Paid = i.AmountPaid + i.StoreCreditApplied,
            Balance = i.Status == InvoiceStatus.Cancelled ? 0 : i.BalanceDue,
            DaysOverdue = isOutstandingStatus ? Math.Max(0, ReceivablesRules.DaysPastDue(i, today)) : 0,
            Status = i.Status.GetDisplayName()
        };
    }

    /// <summary>
    /// JobStatusDefinition is included so a row can show its status name instead of the enum's
    /// display name.
    /// </summary>
    private IQueryable<Job> JobQuery(int organizationId) =>
        _context.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Where(j => j.OrganizationId == organizationId);

    private static async Task<List<ReportQuickFilterRow>> JobRowsAsync(IQueryable<Job> query)
    {
        var rows = await query.ToListAsync();
        // Newest first by completed date, else scheduled date, else created date, ties broken by
        // job number.
        return rows.OrderByDescending(j => j.CompletedDate ?? j.ScheduledDate ?? j.CreatedDate)
            .ThenBy(j => j.JobNumber)
            .Select(j => new ReportQuickFilterRow
            {
                Id = j.Id,
                Number = j.JobNumber,
                CustomerId = j.Customer?.Id,
                CustomerName = j.Customer?.Name ?? "Unknown customer",
                JobType = j.JobType,
                Status = j.JobStatusDefinition?.Name ?? j.Status.GetDisplayName(),
                ScheduledDate = j.ScheduledDate,
                CompletedDate = j.CompletedDate,
                Total = j.TotalPrice
            })
            .ToList();
    }
}
