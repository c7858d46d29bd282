/*
 * An assistant tool that invoices a job in two phases. DescribeAsync checks the caller's
 * permission, loads the job within the caller's organization and asks the invoice service for
 * generate defaults, then returns either a confirmation preview or a refusal. ExecuteAsync runs
 * the same checks again when the user approves, because the job may have changed in between. It
 * then builds a GenerateInvoiceRequest from the defaults, calls CreateFromJobAsync and turns the
 * outcome into a reply. The two phases share only LoadJobAsync and the injected invoice service.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Flex.ViewModels.Invoices;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Creates a draft invoice from a job's unbilled items through
/// <see cref="IInvoiceService"/>, using the same defaults as the Generate
/// Invoice page. Always a draft.
/// </summary>
public sealed class CreateInvoiceFromJobTool : IAssistantWriteTool
{
    private readonly IInvoiceService _invoices;

    public CreateInvoiceFromJobTool(IInvoiceService invoices) => _invoices = invoices;

    public string Name => "create_invoice_for_job";

    public string Description =>
        "Create a draft invoice for a job from its unbilled work. Provide the job id "
        + "(from find_jobs). Calling this does not change anything by itself — the user sees an "
        + "Approve/Decline card with a preview and it only runs if they approve. Call it directly "
        + "when the user asks; don't ask for confirmation in text first.";

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {"type":"object","properties":{"jobId":{"type":"integer","description":"The job id to invoice (from find_jobs)."}},"required":["jobId"]}
        """);

    public bool IsWrite => true;

    public async Task<AssistantWritePreview> DescribeAsync(
        JsonElement input,
        AssistantToolContext context,
        CancellationToken ct = default)
    {
        // The permission check comes before any input parsing or database lookup, so a caller
        // without ManageInvoices triggers no queries.
        if (!context.HasPermission("ManageInvoices"))
            return AssistantWritePreview.Cannot("You do not have permission to create invoices.");

        // If ReadInt yields null for jobId, the user gets a refusal card rather than a preview.
        var jobId = WriteToolInput.ReadInt(input, "jobId");
        if (jobId is null)
            return AssistantWritePreview.Cannot("Tell me which job to invoice (its id, from find_jobs).");

        // The lookup is filtered by the caller's organization, so a job id from another
        // organization reads as not found.
        var job = await LoadJobAsync(jobId.Value, context, ct);
        if (job is null)
            return AssistantWritePreview.Cannot($"I couldn't find job {jobId}.");

        // The same guards the request itself would hit — previewing a dead
        // request wastes the user's approval.
        var defaults = await _invoices.BuildGenerateDefaultsAsync(job);
        if (defaults.PendingDraftInvoiceId is not null)
            return AssistantWritePreview.Cannot(
                $"Job {job.JobNumber} already has a draft invoice.");
        if (defaults.NothingLeftToBill)
            return AssistantWritePreview.Cannot(
                $"There's nothing left to bill on job {job.JobNumber}.");

        // The null-forgiving operator relies on IsNullOrWhiteSpace having returned false, which
        // means Customer is not null.
        var customer = string.IsNullOrWhiteSpace(job.Customer?.Name) ? "no customer" : job.Customer!.Name;
        // The "0.00" format prints two decimals with no grouping, so a subtotal of 1234.5 shows as
        // 1234.50.
        return AssistantWritePreview.Confirm(
            $"Create a draft invoice for job {job.JobNumber} ({customer}, subtotal {defaults.Subtotal:0.00})?");
    }

    public async Task<string> ExecuteAsync(
        JsonElement input,
        AssistantToolContext context,
        CancellationToken ct = default)
    {
        if (!context.HasPermission("ManageInvoices"))
            return "You do not have permission to create invoices.";

        var jobId = WriteToolInput.ReadInt(input, "jobId");
        if (jobId is null) return "No job id was provided.";

        var job = await LoadJobAsync(jobId.Value, context, ct);
        if (job is null) return $"Job {jobId} no longer exists.";

        // Rebuild the request with the same defaults Generate Invoice uses.
        var defaults = await _invoices.BuildGenerateDefaultsAsync(job);
        if (defaults.PendingDraftInvoiceId is not null)
            return $"Job {job.JobNumber} already has a draft invoice.";
        if (defaults.NothingLeftToBill)
            return $"There's nothing left to bill on job {job.JobNumber}.";

        // A tax-exempt customer overrides the default rate: with a default of 0.08 and IsTaxExempt
        // true, TaxRate becomes 0m. A job with no customer keeps the default, because null == true
        // is false.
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
            ActorDisplayName = "the AI assistant"
        };

        // The service receives the organization and actor id separately and reports its own
        // outcome. Its result, not the checks above, decides whether an invoice exists.
        var result = await _invoices.CreateFromJobAsync(
            job.Id, context.OrganizationId, request, context.Actor.Id);

        // The listed failure outcomes pass through the service's message and fall back to generic
        // text when it is null. On Success, a null Invoice leaves the number blank in the reply.
        return result.Outcome switch
        {
            CreateFromJobOutcome.Success => $"Done — created draft invoice {result.Invoice?.InvoiceNumber} for job {job.JobNumber}.",
            CreateFromJobOutcome.JobNotFound
            or CreateFromJobOutcome.GenerationBlocked
            or CreateFromJobOutcome.PendingDraftExists
            or CreateFromJobOutcome.NothingToBill
            or CreateFromJobOutcome.InvoiceNumberExists => result.Message ?? "The invoice couldn't be created.",
            _ => "The invoice couldn't be created."
        };
    }

    /// <summary>
    /// Reads the job untracked, together with its customer, items and their templates, labor items
    /// and custom charges, which is the graph handed to BuildGenerateDefaultsAsync. AsSplitQuery
    /// loads each collection include in its own SQL query instead of one joined result. Returns
    /// null when no job matches both id and organization.
    /// </summary>
    private static Task<Flex.Models.Job?> LoadJobAsync(
        int jobId,
        AssistantToolContext context,
        CancellationToken ct)
    {
        return context.Db.Jobs
            .AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .AsSplitQuery()
            .FirstOrDefaultAsync(
                j => j.Id == jobId && j.OrganizationId == context.OrganizationId, ct);
    }
}
