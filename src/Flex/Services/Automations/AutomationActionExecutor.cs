/*
 * Runs one configured automation action for a triggered run. ExecuteAsync parses the run's trigger
 * payload once and dispatches on the rule's action type to a handler. Each handler reads target
 * ids from that payload and its settings from the rule's ActionParamsJson. Handlers that read
 * records themselves use no-tracking queries limited to the rule's organization, and all writes go
 * through the injected invoice, job workflow, purchase order, text, email and job line services.
 * Every handler reports Ok, Skip (nothing to do, not configured, already done, target gone) or
 * Fail (an attempted action was rejected). The JSON helpers at the end turn blank or malformed
 * input into empty or null values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.ViewModels.Automations;
using Flex.ViewModels.Invoices;
using Flex.ViewModels.Jobs;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Automations;

public sealed class AutomationActionExecutor : IAutomationActionExecutor
{
    /// <summary>
    /// Jobs in any of these statuses are refused labor charges by AddLaborChargeToJobAsync; every
    /// other status counts as open.
    /// </summary>
    private static readonly HashSet<JobStatus> LaborChargeClosedStatuses = new()
    {
        JobStatus.Completed,
        JobStatus.Invoiced,
        JobStatus.Paid,
        JobStatus.Outstanding,
        JobStatus.Cancelled,
    };

    /// <summary>
    /// Used only for no-tracking lookups and duplicate checks; changes are made through the
    /// services below.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly IInvoiceService _invoices;
    private readonly IJobWorkflowService _jobs;
    private readonly IPurchaseOrderWriteService _purchaseOrders;
    private readonly IOutboundTextService _texts;
    private readonly IEmailService _email;
    private readonly IJobLineService _jobLines;
    private readonly Microsoft.Extensions.Logging.ILogger<AutomationActionExecutor> _logger;

    public AutomationActionExecutor(
        ApplicationDbContext context,
        IInvoiceService invoices,
        IJobWorkflowService jobs,
        IPurchaseOrderWriteService purchaseOrders,
        IOutboundTextService texts,
        IEmailService email,
        IJobLineService jobLines,
        Microsoft.Extensions.Logging.ILogger<AutomationActionExecutor> logger)
    {
        _context = context;
        _invoices = invoices;
        _jobs = jobs;
        _purchaseOrders = purchaseOrders;
        _texts = texts;
        _email = email;
        _jobLines = jobLines;
        _logger = logger;
    }

    /// <summary>
    /// Never throws for an unknown action type: the default arm returns a Fail result naming the
    /// type.
    /// </summary>
    public async Task<AutomationExecutionResult> ExecuteAsync(
        AutomationRule rule,
        AutomationRun run,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // The using keeps the document alive until the method returns, which matters because the
        // JsonElement handed to each handler is only valid while its document is undisposed; every
        // await finishes inside the switch before that.
        using var payloadDoc = ParsePayload(run.TriggerPayloadJson);
        var payload = payloadDoc.RootElement;

        return rule.ActionType switch
        {
            AutomationActionType.SendNotificationEmail => await SendEmailAsync(rule, run, payload, ct),
            AutomationActionType.CreateInvoiceFromJob => await CreateInvoiceFromJobAsync(rule, payload, actor, ct),
            AutomationActionType.DraftPurchaseOrderForLowStock => await DraftPurchaseOrderAsync(rule, payload, actor, ct),
            AutomationActionType.AssignJob => await AssignJobAsync(rule, payload, actor, ct),
            AutomationActionType.MarkInvoiceSent => await MarkInvoiceSentAsync(rule, payload, actor, ct),
            AutomationActionType.SetJobStatus => await SetJobStatusAsync(rule, payload, actor, ct),
            AutomationActionType.QueueOnMyWayText => await QueueOnMyWayAsync(rule, payload, actor, ct),
            AutomationActionType.AddLaborChargeToJob => await AddLaborChargeToJobAsync(rule, payload, actor, ct),
            _ => AutomationExecutionResult.Fail($"Unknown action type '{rule.ActionType}'."),
        };
    }

    private async Task<AutomationExecutionResult> SendEmailAsync(
        AutomationRule rule,
        AutomationRun run,
        JsonElement payload,
        CancellationToken ct)
    {
        // Missing or unreadable params fall back to an empty params object, so the recipient check
        // below turns them into a Skip.
        var p = Deserialize<SendNotificationEmailParams>(rule.ActionParamsJson) ?? new SendNotificationEmailParams();
        if (string.IsNullOrWhiteSpace(p.To))
            return AutomationExecutionResult.Skip("No recipient address configured.");

        // A blank subject becomes "Flex automation: " followed by the trigger event; a supplied
        // subject is trimmed.
        var subject = string.IsNullOrWhiteSpace(p.Subject) ? $"Flex automation: {run.TriggerEvent}" : p.Subject.Trim();
        // The rule name and event are HTML-encoded because they are placed inside an HTML body.
        var body =
            $"<p>Automation <strong>{System.Net.WebUtility.HtmlEncode(rule.Name)}</strong> fired on " +
            $"<code>{System.Net.WebUtility.HtmlEncode(run.TriggerEvent)}</code>.</p>";
        // The raw payload JSON is appended encoded inside a pre block, so its quotes and angle
        // brackets show as text.
        if (p.IncludePayload)
            body += "<pre>" + System.Net.WebUtility.HtmlEncode(run.TriggerPayloadJson) + "</pre>";

        // A false result from the email service is reported as Fail, not Skip, because the send
        // was actually attempted.
        var ok = await _email.SendOrgEmailAsync(rule.OrganizationId, p.To.Trim(), subject, body);
        return ok
            ? AutomationExecutionResult.Ok($"Emailed {p.To.Trim()}.")
            : AutomationExecutionResult.Fail($"The email to {p.To.Trim()} was not accepted.");
    }

    private async Task<AutomationExecutionResult> CreateInvoiceFromJobAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        // For job-triggered rules the payload's "id" is the job id; GetInt yields null when it is
        // missing, not a number, or outside Int32.
        var jobId = GetInt(payload, "id");
        if (jobId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no job id.");

        var orgId = rule.OrganizationId;
        // The organization filter means a payload id from another organization finds nothing and
        // ends as a Skip. The related collections are loaded for the invoice defaults builder, and
        // AsSplitQuery loads each collection in its own query instead of one joined result.
        var job = await _context.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.Items)
                .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .AsSplitQuery()
            .FirstOrDefaultAsync(j => j.Id == jobId.Value && j.OrganizationId == orgId, ct);

        if (job == null)
            return AutomationExecutionResult.Skip("The job no longer exists.");

        // The defaults already report a pending draft or nothing left to bill, so these cases are
        // skipped before any invoice is attempted.
        var defaults = await _invoices.BuildGenerateDefaultsAsync(job);
        if (defaults.PendingDraftInvoiceId != null)
            return AutomationExecutionResult.Skip("A draft invoice already exists for this job.");
        if (defaults.NothingLeftToBill)
            return AutomationExecutionResult.Skip("Nothing left to bill on this job.");

        // Amounts, numbering and dates come straight from the defaults. A tax-exempt customer
        // forces a 0 tax rate; a null Customer compares as not true and keeps the default rate.
        var request = new GenerateInvoiceRequest
        {
            CustomerId = defaults.CustomerId,
            InvoiceNumber = defaults.InvoiceNumber,
            InvoiceDate = defaults.InvoiceDate,
            DueDate = defaults.DueDate,
            Subtotal = defaults.Subtotal,
            TaxableSubtotal = defaults.TaxableSubtotal,
            TaxRate = job.Customer?.IsTaxExempt == true ? 0m : defaults.TaxRate,
            Terms = defaults.Terms,
            PaymentInstructions = defaults.PaymentInstructions,
            ActorDisplayName = $"automation '{rule.Name}'",
        };

        var result = await _invoices.CreateFromJobAsync(job.Id, orgId, request, actor.Id);
        // The service can still refuse for the same reasons checked above (for example if another
        // run created a draft in between), so those outcomes map to Skip rather than Fail.
        switch (result.Outcome)
        {
            case CreateFromJobOutcome.Success:
                var invoice = result.Invoice;
                // Marking sent happens only after a successful create. A null result from
                // MarkSentAsync still reports Ok, because the invoice itself was created.
                var sp = Deserialize<CreateInvoiceFromJobParams>(rule.ActionParamsJson);
                if (sp?.MarkSent == true && invoice != null)
                {
                    var sent = await _invoices.MarkSentAsync(invoice.Id, orgId, actor.Id);
                    return sent == null
                        ? AutomationExecutionResult.Ok($"Created invoice {invoice.InvoiceNumber} (could not mark sent).")
                        : AutomationExecutionResult.Ok($"Created and sent invoice {invoice.InvoiceNumber}.");
                }
                return AutomationExecutionResult.Ok($"Created draft invoice {invoice?.InvoiceNumber}.");

            case CreateFromJobOutcome.InvoiceNumberExists:
            case CreateFromJobOutcome.PendingDraftExists:
            case CreateFromJobOutcome.NothingToBill:
            case CreateFromJobOutcome.JobNotFound:
            case CreateFromJobOutcome.GenerationBlocked:
                return AutomationExecutionResult.Skip(result.Message ?? result.Outcome.ToString());

            // Any other outcome is a Fail, preferring the service message, then the exception
            // message, then a generic text.
            default:
                return AutomationExecutionResult.Fail(result.Message ?? result.Error?.Message ?? "The invoice could not be created.");
        }
    }

    private async Task<AutomationExecutionResult> DraftPurchaseOrderAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var orgId = rule.OrganizationId;

        // The trigger payload is the snapshot of the item the moment the event
        // fired: which item, its threshold, and the stock that crossed it.
        var itemId = GetInt(payload, "itemId");
        if (itemId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no item id.");

        // The item lookup is limited to the rule's organization; a missing item or one with no
        // preferred vendor ends in Skip.
        var template = await _context.ItemTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == itemId.Value && t.OrganizationId == orgId, ct);
        if (template == null)
            return AutomationExecutionResult.Skip("The item no longer exists.");
        if (template.PreferredVendorSyncId == null)
            return AutomationExecutionResult.Skip("The item has no preferred vendor.");

        // The vendor is matched by its SyncId, not its Id, and must be active and in the same
        // organization.
        var vendor = await _context.Vendors.AsNoTracking()
            .FirstOrDefaultAsync(v => v.SyncId == template.PreferredVendorSyncId
                && v.OrganizationId == orgId && v.IsActive, ct);
        if (vendor == null)
            return AutomationExecutionResult.Skip("The item's preferred vendor is inactive or missing.");

        // Don't stack orders: skip if this item already sits on an open draft
        // for this vendor (e.g. the rule re-fired on a later stock movement).
        var alreadyDrafted = await _context.PurchaseOrders.AsNoTracking()
            .Where(po => po.OrganizationId == orgId && !po.IsDeleted
                && po.VendorId == vendor.Id && po.Status == PurchaseOrderStatus.Draft)
            .SelectMany(po => po.Items)
            .AnyAsync(li => li.ItemTemplateId == template.Id, ct);
        if (alreadyDrafted)
            return AutomationExecutionResult.Skip("The item is already on a draft purchase order for this vendor.");

        // The payload's locationId is only a preference; ResolveReceivingLocationAsync falls back
        // to another eligible location or null.
        var locationId = await ResolveReceivingLocationAsync(orgId, GetInt(payload, "locationId"), ct);
        if (locationId == null)
            return AutomationExecutionResult.Skip("No active receiving location is available.");

        // A missing threshold or stock value counts as 0, so with neither present the default
        // quantity below is 1.
        var threshold = GetInt(payload, "threshold") ?? 0;
        var currentStock = GetInt(payload, "currentStock") ?? 0;
        var actorParams = Deserialize<DraftPurchaseOrderParams>(rule.ActionParamsJson);

        // Top back up to the threshold by default; the rule can pin a fixed qty.
        var quantity = actorParams?.Quantity ?? Math.Max(threshold - currentStock, 1);
        // Examples: threshold 10 and stock 3 give 7; stock 12 gives Max(-2, 1) = 1. A configured
        // Quantity of 0 or less is raised to 1 here.
        if (quantity < 1) quantity = 1;

        // Each draft carries one line for this item, dated now in UTC.
        var request = new CreatePurchaseOrderRequest
        {
            VendorId = vendor.Id,
            OrderDate = DateTime.UtcNow,
            ReceivingLocationId = locationId.Value,
            Lines = new List<AddPurchaseOrderLineRequest>
            {
                new()
                {
                    ItemTemplateId = template.Id,
                    VendorPartNumber = template.VendorPartNumber,
                    QuantityOrdered = quantity,
                },
            },
        };

        var result = await _purchaseOrders.CreateAsync(request, actor, ct);
        if (result.Success)
            return AutomationExecutionResult.Ok($"Drafted PO for {quantity} × {template.Name} to {vendor.Name}.");

        // NotFound from the purchase order service is treated as a vanished target and skipped;
        // any other error is a Fail.
        return result.NotFound
            ? AutomationExecutionResult.Skip(result.Error ?? "Purchase order target not found.")
            : AutomationExecutionResult.Fail(result.Error ?? "The purchase order could not be drafted.");
    }

    /// <summary>
    /// Eligible locations are active, not deleted, not system, top-level and not tied to a job,
    /// ordered by Id. Example: candidates [4, 9] with preference 9 return 9; with preference 7 or
    /// none they return 4. An empty list returns null.
    /// </summary>
    private async Task<int?> ResolveReceivingLocationAsync(
        int orgId, int? preferredLocationId, CancellationToken ct)
    {
        var locationIds = await _context.Locations.AsNoTracking()
            .Where(l => l.OrganizationId == orgId && !l.IsDeleted
                && l.JobId == null && l.ParentLocationId == null
                && !l.IsSystemLocation && l.Status == LocationStatus.Active)
            .OrderBy(l => l.Id)
            .Select(l => l.Id)
            .ToListAsync(ct);

        if (locationIds.Count == 0)
            return null;

        return preferredLocationId != null && locationIds.Contains(preferredLocationId.Value)
            ? preferredLocationId.Value
            : locationIds[0];
    }

    private async Task<AutomationExecutionResult> AssignJobAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var jobId = GetInt(payload, "id");
        if (jobId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no job id.");

        var p = Deserialize<AssignJobParams>(rule.ActionParamsJson);
        // Blank ids are dropped before counting, so a list holding only empty strings ends in
        // Skip.
        var assignees = p?.AssigneeUserIds?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? [];
        if (assignees.Count == 0)
            return AutomationExecutionResult.Skip("No assignees configured.");

        // Success, not-found and error outcomes of the workflow service are translated by
        // MapJobResult.
        var result = await _jobs.AssignAsync(jobId.Value, actor, assignees);
        return MapJobResult(result, "Reassigned the job.");
    }

    private async Task<AutomationExecutionResult> MarkInvoiceSentAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var invoiceId = GetInt(payload, "id");
        if (invoiceId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no invoice id.");

        // A null return from MarkSentAsync is taken to mean the invoice is gone and is skipped.
        var result = await _invoices.MarkSentAsync(invoiceId.Value, rule.OrganizationId, actor.Id);
        return result == null
            ? AutomationExecutionResult.Skip("The invoice no longer exists.")
            : AutomationExecutionResult.Ok($"Marked invoice {result.InvoiceNumber} as sent.");
    }

    private async Task<AutomationExecutionResult> SetJobStatusAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var jobId = GetInt(payload, "id");
        if (jobId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no job id.");

        var p = Deserialize<SetJobStatusParams>(rule.ActionParamsJson);
        // A StatusDefinitionId of 0 or less, including the default when the field is absent,
        // counts as not configured.
        if (p == null || p.StatusDefinitionId <= 0)
            return AutomationExecutionResult.Skip("No target status configured.");

        // The text naming the rule is passed through with the status change so it can be
        // attributed to this automation.
        var result = await _jobs.SetStatusAsync(
            jobId.Value, actor, p.StatusDefinitionId, $"via automation '{rule.Name}'", null, true);

        return MapJobResult(result, "Updated the job status.");
    }

    private async Task<AutomationExecutionResult> QueueOnMyWayAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var jobId = GetInt(payload, "id");
        if (jobId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no job id.");

        var p = Deserialize<QueueOnMyWayParams>(rule.ActionParamsJson);
        // Without params or an EtaMinutes value, the text uses a 30-minute ETA.
        var eta = p?.EtaMinutes ?? 30;

        var result = await _texts.QueueOnMyWayAsync(jobId.Value, actor, eta, ct);
        if (result.Success)
            return AutomationExecutionResult.Ok(result.Message);

        // Warnings are a legitimate skip, everything else is a real failure.
        return result.IsWarning
            ? AutomationExecutionResult.Skip(result.Message)
            : AutomationExecutionResult.Fail(result.Message);
    }

    private async Task<AutomationExecutionResult> AddLaborChargeToJobAsync(
        AutomationRule rule,
        JsonElement payload,
        ApplicationUser actor,
        CancellationToken ct)
    {
        var jobId = GetInt(payload, "id");
        if (jobId == null)
            return AutomationExecutionResult.Skip("The trigger payload had no job id.");

        var p = Deserialize<AddLaborChargeToJobParams>(rule.ActionParamsJson);
        // A LaborRateId of 0 or less, including an absent one, counts as not configured.
        if (p == null || p.LaborRateId <= 0)
            return AutomationExecutionResult.Skip("No labor rate configured.");

        // Quantity defaults to 1 and must be greater than 0 and at most 1000: 0 or 1000.5 is
        // skipped, 1000 is accepted.
        var quantity = p.Quantity ?? 1m;
        if (quantity <= 0 || quantity > 1000m)
            return AutomationExecutionResult.Skip(
                $"The configured quantity ({quantity}) is out of range.");

        var orgId = rule.OrganizationId;

        // Only the id, number and status are read, which is all the checks and messages below
        // need.
        var job = await _context.Jobs.AsNoTracking()
            .Where(j => j.Id == jobId.Value && j.OrganizationId == orgId)
            .Select(j => new { j.Id, j.JobNumber, j.Status })
            .FirstOrDefaultAsync(ct);
        if (job == null)
            return AutomationExecutionResult.Skip("The job no longer exists.");
        if (LaborChargeClosedStatuses.Contains(job.Status))
            return AutomationExecutionResult.Skip(
                $"Job {job.JobNumber} is {job.Status} — charges are only added to open jobs.");

        // The rate must belong to the rule's organization; an inactive rate is skipped with a
        // message naming it.
        var rate = await _context.LaborRates.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == p.LaborRateId && r.OrganizationId == orgId, ct);
        if (rate == null)
            return AutomationExecutionResult.Skip("The configured labor rate no longer exists.");
        if (!rate.IsActive)
            return AutomationExecutionResult.Skip(
                $"The labor rate '{rate.Name}' is inactive — reactivate it or pick another rate.");

        // At-most-once per (job, rate), enforced by state rather than by an
        // execution counter: re-delivery and double-firing both no-op here.
        //
        // IgnoreQueryFilters: a soft-deleted line still blocks re-charging —
        // re-adding one the user just removed is exactly the bug this guards.
        var alreadyCharged = await _context.LaborItems.AsNoTracking()
            .IgnoreQueryFilters()
            .AnyAsync(l => l.JobId == job.Id && l.LaborRateId == rate.Id, ct);
        // Skipped, naming the job and rate, when any line for this pair exists, including
        // soft-deleted ones.
        if (alreadyCharged)
            return AutomationExecutionResult.Skip(
                $"Job {job.JobNumber} already has (or had) a '{rate.Name}' line.");

        // Delegate to the job line service so the charge is added exactly as a
        // manual add would be.
        var outcome = await _jobLines.AddLaborAsync(
            job.Id,
            new AddJobLaborRequest
            {
                Description = rate.Name,
                LaborRateId = rate.Id,
                EstimatedHours = quantity,
                Multiplier = 1.0m,
            },
            actor,
            false, ct);

        // The message price starts at the rate's hourly rate and is replaced by the new line's
        // stored CustomerRate when the add succeeds and returns a line id.
        var unitPrice = rate.HourlyRate;

        if (outcome.Status == JobEditStatus.Ok && outcome.LineId is { } newLineId)
        {
            var customerRate = await _context.LaborItems.AsNoTracking()
                .Where(l => l.Id == newLineId)
                .Select(l => (decimal?)l.CustomerRate)
                .FirstOrDefaultAsync(ct);
            // If the line cannot be read back, the projected value is null and the hourly rate is
            // kept.
            unitPrice = customerRate ?? rate.HourlyRate;
        }

        // The price is formatted with the invariant culture, so it always uses a dot separator,
        // for example 85.00.
        return outcome.Status switch
        {
            JobEditStatus.Ok => AutomationExecutionResult.Ok(
                $"Added {FormatQuantity(quantity)}{rate.Name} " +
                $"(${unitPrice.ToString("0.00", CultureInfo.InvariantCulture)}) to job {job.JobNumber}."),
            JobEditStatus.NotFound => AutomationExecutionResult.Skip(
                outcome.Message ?? "The job no longer exists."),
            _ => AutomationExecutionResult.Fail(
                outcome.Message ?? "The charge could not be added."),
        };
    }

    /// <summary>
    /// A quantity of 1 adds nothing before the rate name; 2.5 gives "2.5 × " and 0.333 gives "0.33
    /// × ", because at most two decimals are kept.
    /// </summary>
    private static string FormatQuantity(decimal quantity) =>
        quantity == 1m
            ? string.Empty
            : $"{quantity:0.##} × ";

    /// <summary>
    /// Success is checked first, then NotFound (mapped to Skip); anything else is a Fail with the
    /// service's error message or a generic one.
    /// </summary>
    private static AutomationExecutionResult MapJobResult(JobWorkflowResult result, string successFallback)
    {
        if (result.Succeeded)
            return AutomationExecutionResult.Ok(result.SuccessMessage ?? successFallback);

        if (result.NotFound)
            return AutomationExecutionResult.Skip("The job no longer exists.");

        return AutomationExecutionResult.Fail(result.ErrorMessage ?? "The job action failed.");
    }

    /// <summary>
    /// A blank or malformed payload becomes an empty object, so every GetInt call returns null and
    /// id-based handlers skip instead of throwing.
    /// </summary>
    private static JsonDocument ParsePayload(string json)
    {
        try
        {
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        }
        catch (JsonException)
        {
            return JsonDocument.Parse("{}");
        }
    }

    /// <summary>
    /// Only numbers that fit Int32 on an object payload count: "id": 42 gives 42, while "42" as a
    /// string, 42.5 or 3000000000 give null, as does a root that is not an object.
    /// </summary>
    private static int? GetInt(JsonElement payload, string field) =>
        payload.ValueKind == JsonValueKind.Object &&
        payload.TryGetProperty(field, out var el) &&
        el.ValueKind == JsonValueKind.Number &&
        el.TryGetInt32(out var v)
            ? v
            : null;

    /// <summary>
    /// Blank params return null without parsing; callers treat null as "nothing configured" or use
    /// their defaults.
    /// </summary>
    private static T? Deserialize<T>(string json) where T : class =>
        string.IsNullOrWhiteSpace(json) ? null : SafeDeserialize<T>(json);

    /// <summary>
    /// Invalid JSON or a value of the wrong type raises JsonException, which is turned into null so
    /// a bad rule configuration skips instead of crashing the run.
    /// </summary>
    private static T? SafeDeserialize<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, WebhookJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
