/*
 * Edits the material, labor and custom-charge lines of a job and keeps the job's stored totals and
 * stock movements in step with each change. Every public method follows the same pattern: load the
 * line or job with the collections it needs, check that the actor can reach it, refuse cancelled
 * jobs and invoiced lines, apply the change, write an update-log entry, then reprice or
 * recalculate totals and save. Material lines are repriced through the pricing service and handed
 * to the transfer service, which either consumes stock directly (counter-sales mode) or expands a
 * pending transfer. Labor and charge totals are recomputed locally from the job's loaded
 * collections, so those loads must include every collection the totals read.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The job line-editing surface: adding, editing and removing a job's material lines
/// (JobItem), labor lines (LaborItem) and miscellaneous charges (CustomCharge).
/// </summary>
/// <remarks>
/// Guarded semantics:
/// - Every edit requires a job reachable to the acting user; cancelled jobs are refused.
/// - Unit cost may be supplied by the editor; when omitted it is copied from the item
///   template's cost property (Cost / Unit Cost / UnitCost / VendorCost).
/// - Lines already on a finalized invoice are read-only for money, cost and quantity
///   edits and cannot be removed; Return Items is the workflow for those lines.
/// - Member pricing applies at line creation; a manual price override wins.
/// - In counter-sales mode an added quantity is consumed immediately and a reduction
///   restores the consumption; otherwise a pending transfer is expanded.
/// </remarks>
public sealed class JobLineService : IJobLineService
{
    /// <summary>
    /// Shared by material, labor and charge edits that touch money, cost or quantity on a billed
    /// line.
    /// </summary>
    private const string BilledLineEditMessage =
        "This line is on a finalized invoice — use Return Items to change it.";
    /// <summary>
    /// Shared by all three remove methods when the line is billed.
    /// </summary>
    private const string BilledLineDeleteMessage =
        "This line is on a finalized invoice — use Return Items instead of deleting it.";

    private readonly ApplicationDbContext _context;
    private readonly IJobPricingService _pricing;
    private readonly IJobWorkflowService _jobWorkflow;
    private readonly IJobTransferService _jobTransfer;
    private readonly IInvoicedLineService _invoicedLines;
    /// <summary>
    /// Optional dependency; when it is null, recording labor hours does not auto-start the job.
    /// </summary>
    private readonly IJobLifecycleService? _lifecycle;

    public JobLineService(
        ApplicationDbContext context,
        IJobPricingService pricing,
        IJobWorkflowService jobWorkflow,
        IJobTransferService jobTransfer,
        IInvoicedLineService invoicedLines,
        IJobLifecycleService? lifecycle = null)
    {
        _context = context;
        _pricing = pricing;
        _jobWorkflow = jobWorkflow;
        _jobTransfer = jobTransfer;
        _invoicedLines = invoicedLines;
        _lifecycle = lifecycle;
    }

    /// <summary>
    /// System admins bypass the organization match. Callers return NotFound rather than a forbidden
    /// result, so a job in another organization looks the same as a missing one.
    /// </summary>
    private bool CanReach(Job job, ApplicationUser actor, bool sysAdmin) =>
        sysAdmin || job.OrganizationId == actor.OrganizationId;

    /// <summary>
    /// Trimming removes the stray space when one name part is empty; if both are empty the result
    /// is an empty string.
    /// </summary>
    private static string ActorName(ApplicationUser actor) =>
        (actor.FirstName + " " + actor.LastName).Trim();

    /// <summary>
    /// Validates the job, quantity and template, then either adds the quantity to a matching
    /// unbilled line or creates a new Planned line. It then logs, reprices the job and moves stock.
    /// The returned id is the affected line, which may be an existing one.
    /// </summary>
    public async Task<JobLineResult> AddItemAsync(
        int jobId,
        AddJobItemRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var job = await _context.Jobs.Include(j => j.Items).FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null || !CanReach(job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested job does not exist.");
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot add items to a cancelled job.");
        // Inclusive range: 1 and 10,000 pass, 0 and 10,001 are refused. Only the requested amount
        // is checked here.
        if (request.Quantity is < 1 or > 10_000)
            return JobLineResult.BadRequest("Quantity must be between 1 and 10,000.");

        // The template must belong to the job's organization, not the actor's, so a system admin
        // adds items from the job's own catalog.
        var template = await _context.ItemTemplates.FirstOrDefaultAsync(
            t => t.Id == request.ItemTemplateId && t.OrganizationId == job.OrganizationId && !t.IsDeleted, ct);
        if (template is null)
            return JobLineResult.BadRequest("No item template with this id exists in your organization.");
        if (template.IsParentTemplate)
            return JobLineResult.BadRequest("Parent items can't be added to a job — add one of its child items instead.");
        if (template.SellByUnits)
            return JobLineResult.BadRequest($"{template.Name} is sold by the {template.UnitName ?? "unit"} — add its unit item instead.");
        // Lines whose template or parent carries live add-on options must be created through the
        // configurator, which records the modifier selections; this method never creates them.
        if (await HasEffectiveAddOnsAsync(template, ct))
            return JobLineResult.BadRequest($"{template.Name} has add-on options — add it through the app's configurator.");

        // Fallback chain: an explicit request cost wins, even 0; otherwise the template's cost
        // property is used; otherwise 0. A request cost of 0 therefore never consults the
        // template.
        var unitCost = request.UnitCost ?? await GetTemplateBaseCostAsync(template.Id, ct) ?? 0m;
        var isMemberCustomer = await MemberPricing.IsCustomerActiveMemberAsync(_context, job.CustomerId, ct);
        // The resolved price carries the member-price and manual-override flags used both for a
        // new line and for deciding whether an existing line's price is replaced.
        var linePrice = await MemberPricing.ResolveItemLinePriceAsync(
            _context, template.Id, isMemberCustomer, request.UnitPrice, ct);

        // Quantity-bump target: an unbilled Planned line of the same template with no
        // add-ons. Items already on a finalized invoice are never bumped.
        var billed = await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct);
        JobItem? existing = null;
        // Misc items always get a fresh line and are never merged into an existing one.
        if (!template.IsMiscItem)
        {
            var candidates = job.Items.Where(ji =>
                ji.ItemTemplateId == template.Id && !ji.IsDeleted
                && ji.Status == JobItemStatus.Planned && !billed.IsBilled(ji)).ToList();
            if (candidates.Count > 0)
            {
                var candidateIds = candidates.Select(c => c.Id).ToList();
                var configuredIds = await _context.JobItemModifierSelections
                    .Where(s => candidateIds.Contains(s.JobItemId) && !s.IsDeleted)
                    .Select(s => s.JobItemId).Distinct().ToListAsync(ct);
                existing = candidates.FirstOrDefault(c => !configuredIds.Contains(c.Id));
            }
        }

        int affectedId;
        if (existing is not null)
        {
            existing.Quantity += request.Quantity;
            // A zero cost, from the request or from the fallback, leaves the existing line's cost
            // unchanged.
            if (unitCost > 0m) existing.UnitCost = unitCost;
            // An existing line's price changes only for a positive manual override. Otherwise it
            // keeps its earlier price and member flag.
            if (request.UnitPrice is > 0m && linePrice.IsManualOverride)
            {
                existing.UnitPrice = request.UnitPrice.Value;
                existing.IsPriceOverridden = true;
                existing.IsMemberPrice = false;
            }
            if (!string.IsNullOrEmpty(request.Notes))
                existing.Notes = string.IsNullOrEmpty(existing.Notes) ? request.Notes : existing.Notes + "; " + request.Notes;
            affectedId = existing.Id;
        }
        else
        {
            var newItem = new JobItem
            {
                JobId = job.Id,
                ItemTemplateId = template.Id,
                ActualItemId = null,
                Quantity = request.Quantity,
                UnitCost = unitCost,
                UnitPrice = linePrice.UnitPrice,
                DiscountPercent = 0m,
                Notes = request.Notes,
                Status = JobItemStatus.Planned,
                IsPriceOverridden = linePrice.IsManualOverride,
                IsMemberPrice = linePrice.IsMemberPrice,
            };
            _context.JobItems.Add(newItem);
            // Saved immediately so the new line has a database id before it is logged and passed
            // to the transfer service.
            await _context.SaveChangesAsync(ct);
            affectedId = newItem.Id;
        }

        var actorName = ActorName(actor);
        // The log records the requested quantity, not the bumped line's new total.
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.MaterialNote,
            $"Material added: {template.Name} (Qty: {request.Quantity})", actor.Email, actorName);
        await _context.SaveChangesAsync(ct);
        // Set after the save above, so that save does not write it.
        job.ModifiedBy = actor.Email;
        await _pricing.RepriceJobAsync(job.Id, ct);

        string? warning = null;
        // Counter-sales mode consumes the stock at once and gives no warning. Otherwise a pending
        // transfer may be widened, and the caller is warned when that happens.
        if (await _jobWorkflow.IsCounterSalesModeAsync(job.OrganizationId))
        {
            await _jobTransfer.ConsumeForCounterSaleAsync(job.Id, affectedId, actor.Id, actorName);
            await _context.SaveChangesAsync(ct);
        }
        else
        {
            var (expanded, _) = await _jobTransfer.AutoExpandPendingTransferAsync(job.Id, new List<int> { affectedId });
            if (expanded)
                warning = "A pending transfer was expanded to include the added quantity.";
        }
        return JobLineResult.Ok(affectedId, warning, null);
    }

    /// <summary>
    /// Applies a partial edit: null request fields are left unchanged. All validation runs before
    /// any field is written, except the stock steps inside the quantity block.
    /// </summary>
    public async Task<JobLineResult> UpdateItemAsync(
        int jobItemId,
        UpdateJobItemRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // The job's items are loaded with the line so that repricing and the billed check work
        // from the same job.
        var jobItem = await _context.JobItems
            .Include(ji => ji.Job).ThenInclude(j => j!.Items)
            .FirstOrDefaultAsync(ji => ji.Id == jobItemId && !ji.IsDeleted, ct);
        if (jobItem is null || jobItem.Job is null || !CanReach(jobItem.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested line does not exist.");

        var job = jobItem.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot edit lines on a cancelled job.");

        // A quantity equal to the current one is treated as no change. It neither triggers the
        // billed check nor a reprice.
        var quantityChanges = request.Quantity is { } qty && qty != jobItem.Quantity;
        // Notes are not a money change, so notes on a billed line can still be edited. Clearing an
        // override counts as a money change because it changes pricing.
        var wantsMoneyChange = quantityChanges
            || request.UnitPrice is not null || request.ClearPriceOverride
            || request.UnitCost is not null || request.DiscountPercent is not null;
        if (wantsMoneyChange && (await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(jobItem))
            return JobLineResult.BadRequest(BilledLineEditMessage);

        var counterSalesMode = await _jobWorkflow.IsCounterSalesModeAsync(job.OrganizationId);

        // Price edits are refused on configured lines because their price is derived from the
        // selected add-ons.
        var priceChange = request.ClearPriceOverride || request.UnitPrice is not null;
        if (priceChange && await _context.JobItemModifierSelections.AnyAsync(s => s.JobItemId == jobItem.Id && !s.IsDeleted, ct))
            return JobLineResult.BadRequest("This item's price comes from its configured add-ons — change it through the app's configurator.");
        if (request.UnitPrice is < 0m)
            return JobLineResult.BadRequest("Price cannot be negative.");
        if (request.UnitCost is < 0m)
            return JobLineResult.BadRequest("Cost cannot be negative.");
        if (request.DiscountPercent is < 0m or > 100m)
            return JobLineResult.BadRequest("Discount must be between 0 and 100.");

        if (quantityChanges)
        {
            // In counter-sales mode a Used line that has delivered stock can still change
            // quantity, since consumption can be reversed. In any other state only Planned lines
            // can.
            var restockedLine = counterSalesMode
                && jobItem.Status == JobItemStatus.Used
                && jobItem.DeliveredQuantity > 0;
            if (jobItem.Status != JobItemStatus.Planned && !restockedLine)
                return JobLineResult.BadRequest("Quantity can only be changed while the item is still Planned.");
            if (request.Quantity!.Value < 1)
                return JobLineResult.BadRequest("Quantity must be at least 1.");
            if (counterSalesMode)
            {
                var restorable = await _jobTransfer.CountCounterSaleRestorableAsync(job.Id, jobItem.Id);
                // Lowest allowed quantity is the delivered amount minus what can be restored,
                // never below 1. Example: delivered 5 and restorable 3 gives a floor of 2; a
                // request of 1 is refused and a request of 2 restores 3.
                var floor = Math.Max(1, jobItem.DeliveredQuantity - restorable);
                if (request.Quantity.Value < floor
                    && request.Quantity.Value < jobItem.DeliveredQuantity)
                    return JobLineResult.BadRequest(
                        $"Quantity can't go below {floor} — the rest was physically delivered. Use Return Items instead.");
            }
            else if (request.Quantity.Value < jobItem.DeliveredQuantity)
            {
                // Outside counter-sales mode delivered stock cannot be reversed here, so the
                // delivered count is a hard floor.
                return JobLineResult.BadRequest($"Quantity can't be lower than what's already been delivered ({jobItem.DeliveredQuantity}).");
            }
        }

        if (quantityChanges)
        {
            var oldQuantity = jobItem.Quantity;
            jobItem.Quantity = request.Quantity!.Value;
            job.ModifiedBy = actor.Email;
            // When a counter-sale quantity grows, the extra is consumed. A Used line that now
            // wants more than was delivered goes back to Planned so the consumption can pick it
            // up.
            if (counterSalesMode && request.Quantity.Value > oldQuantity)
            {
                if (jobItem.Status == JobItemStatus.Used && jobItem.DeliveredQuantity < jobItem.Quantity)
                    jobItem.Status = JobItemStatus.Planned;
                // Persists the new quantity and status before the transfer service runs. The
                // second save stores whatever that service changed.
                await _context.SaveChangesAsync(ct);
                await _jobTransfer.ConsumeForCounterSaleAsync(job.Id, jobItem.Id, actor.Id, ActorName(actor));
                await _context.SaveChangesAsync(ct);
            }
            else if (counterSalesMode && request.Quantity.Value < oldQuantity
                && jobItem.DeliveredQuantity > request.Quantity.Value)
            {
                await _jobTransfer.RestoreCounterSaleConsumptionAsync(
                    job.Id, jobItem.Id, jobItem.DeliveredQuantity - request.Quantity.Value);
                await _context.SaveChangesAsync(ct);
            }
        }

        // ---- Money / field changes ----
        if (priceChange)
        {
            // Clearing an override does not set a price here. It only resets the flags; the member
            // flag is true only when the customer is an active member and the template has a
            // member price. The reprice below then sets the price.
            if (request.ClearPriceOverride)
            {
                jobItem.IsPriceOverridden = false;
                jobItem.IsMemberPrice = await MemberPricing.IsCustomerActiveMemberAsync(_context, job.CustomerId, ct)
                    && await MemberPricing.GetItemMemberPriceAsync(_context, jobItem.ItemTemplateId, ct) is not null;
            }
            else
            {
                // The resolved price for this line, or null when the pricing service has none, is
                // passed along so the edited price can be compared against it.
                var resolved = await _pricing.GetResolvedPricesAsync(job.Id, ct);
                MemberPricing.ApplyEditedItemPrice(jobItem, request.UnitPrice!.Value,
                    resolved.TryGetValue(jobItem.Id, out var p) ? p : null);
            }
            job.ModifiedBy = actor.Email;
        }

        if (request.UnitCost is { } unitCost)
        {
            jobItem.UnitCost = unitCost;
            job.ModifiedBy = actor.Email;
        }
        if (request.DiscountPercent is { } discount)
        {
            jobItem.DiscountPercent = discount;
            job.ModifiedBy = actor.Email;
        }
        if (request.Notes is not null)
        {
            // Blank notes clear the field; other notes are stored trimmed.
            jobItem.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
            job.ModifiedBy = actor.Email;
        }

        // Money edits go through a full reprice and report which lines it changed. Field-only
        // edits, such as notes, are saved directly.
        if (wantsMoneyChange)
        {
            var result = await _pricing.RepriceJobAsync(job.Id, ct);
            return JobLineResult.Ok(jobItem.Id, null, result.ChangedJobItemIds);
        }
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(jobItem.Id, null, null);
    }

    /// <summary>
    /// Soft-deletes a material line after refusing billed lines, lines in a live transfer, and
    /// lines past Planned. Counter-sale stock already consumed is restored first.
    /// </summary>
    public async Task<JobLineResult> RemoveItemAsync(
        int jobItemId,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var jobItem = await _context.JobItems.Include(ji => ji.Job)
            .FirstOrDefaultAsync(ji => ji.Id == jobItemId && !ji.IsDeleted, ct);
        if (jobItem is null || jobItem.Job is null || !CanReach(jobItem.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested line does not exist.");

        var job = jobItem.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot delete items on a cancelled job.");
        if ((await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(jobItem))
            return JobLineResult.BadRequest(BilledLineDeleteMessage);
        // A transfer counts as active in any status other than Cancelled, Failed or Completed.
        if (await _context.LocationTransferItems.AnyAsync(ti => ti.JobItemId == jobItem.Id
            && ti.Transfer.Status != TransferStatus.Cancelled
            && ti.Transfer.Status != TransferStatus.Failed
            && ti.Transfer.Status != TransferStatus.Completed, ct))
            return JobLineResult.BadRequest("Cannot delete: item is in an active transfer. Cancel the transfer first.");

        var counterSalesMode = await _jobWorkflow.IsCounterSalesModeAsync(job.OrganizationId);
        // Allowed: Planned lines, and in counter-sales mode Used lines with delivered stock.
        // Everything else is refused.
        if (jobItem.Status != JobItemStatus.Planned
            && !(counterSalesMode && jobItem.Status == JobItemStatus.Used && jobItem.DeliveredQuantity > 0))
            return JobLineResult.BadRequest("Can only delete planned items.");

        if (counterSalesMode && jobItem.DeliveredQuantity > 0)
        {
            var restorable = await _jobTransfer.CountCounterSaleRestorableAsync(job.Id, jobItem.Id);
            // The whole delivered amount must be restorable, or nothing is restored. Example:
            // delivered 4 with 3 restorable is refused; delivered 4 with 4 restorable restores all
            // 4.
            if (jobItem.DeliveredQuantity > restorable)
                return JobLineResult.BadRequest("Some of this line was physically delivered — use Return Items instead of deleting it.");
            await _jobTransfer.RestoreCounterSaleConsumptionAsync(job.Id, jobItem.Id, jobItem.DeliveredQuantity);
        }

        jobItem.IsDeleted = true;
        // Selections are marked deleted only in the tracked context; they are written along with
        // the line by the next save.
        await SoftDeleteModifierSelectionsAsync(jobItem.Id, ct);
        var itemName = await _context.ItemTemplates
            .Where(t => t.Id == jobItem.ItemTemplateId).Select(t => t.Name)
            .FirstOrDefaultAsync(ct) ?? "Item";
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.MaterialNote,
            "Material removed: " + itemName, actor.Email, ActorName(actor));
        job.ModifiedBy = actor.Email;
        await _pricing.RepriceJobAsync(job.Id, ct);
        return JobLineResult.Ok(jobItem.Id, null, null);
    }

    /// <summary>
    /// Creates a Planned labor line priced from the rate in the job's organization. Stored job
    /// totals are then recalculated locally rather than through the pricing service.
    /// </summary>
    public async Task<JobLineResult> AddLaborAsync(
        int jobId,
        AddJobLaborRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Checked before the database is touched, so a blank description never loads the job.
        if (string.IsNullOrWhiteSpace(request.Description))
            return JobLineResult.BadRequest("A labor description is required.");

        // All three line collections are loaded because the totals recalculation below sums items,
        // labor and charges.
        var job = await _context.Jobs.Include(j => j.LaborItems).Include(j => j.Items).Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null || !CanReach(job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested job does not exist.");
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot add labor to a cancelled job.");

        var laborRate = await _context.LaborRates.FirstOrDefaultAsync(
            lr => lr.Id == request.LaborRateId && lr.OrganizationId == job.OrganizationId, ct);
        if (laborRate is null)
            return JobLineResult.BadRequest("No labor rate with this id exists in your organization.");
        // An optional task template is only validated when one is supplied; it must also belong to
        // the job's organization.
        if (request.TaskTemplateId.HasValue && !await _context.TaskTemplates.AnyAsync(
            t => t.Id == request.TaskTemplateId.Value && t.OrganizationId == job.OrganizationId, ct))
            return JobLineResult.BadRequest("No task template with this id exists in your organization.");

        var labor = new LaborItem
        {
            JobId = job.Id,
            Description = request.Description,
            LaborRateId = request.LaborRateId,
            TaskTemplateId = request.TaskTemplateId,
            EstimatedHours = request.EstimatedHours,
            ActualHours = 0m,
            EmployeeCost = laborRate.EmployeeCost ?? 0m,
            OverheadFactor = laborRate.OverheadFactor,
            Notes = request.Notes,
            Status = LaborItemStatus.Planned,
            CustomerPriceOverride = request.CustomerPrice is >= 0m ? request.CustomerPrice : null,
        };
        // Member pricing and the requested multiplier are applied after construction, so they work
        // with the override already set.
        MemberPricing.ApplyToNewLaborItem(
            labor,
            laborRate,
            await MemberPricing.IsCustomerActiveMemberAsync(_context, job.CustomerId, ct),
            null,
            request.Multiplier);
        _context.LaborItems.Add(labor);

        job.ModifiedBy = actor.Email;
        RecalculateJobStoredTotals(job);
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.MaterialNote,
            $"Labor added: {request.Description} ({request.EstimatedHours}h at {laborRate.Name})",
            actor.Email, ActorName(actor));
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(labor.Id, null, null);
    }

    /// <summary>
    /// Applies a partial labor edit. Changes to rate, hours or customer price are refused on billed
    /// lines, while notes and status changes driven by hours are otherwise free.
    /// </summary>
    public async Task<JobLineResult> UpdateLaborAsync(
        int laborItemId,
        UpdateJobLaborRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Loads every collection on the job so the stored totals recalculated at the end reflect
        // all line kinds.
        var labor = await _context.LaborItems
            .Include(l => l.Job).ThenInclude(j => j!.LaborItems)
            .Include(l => l.Job).ThenInclude(j => j!.Items)
            .Include(l => l.Job).ThenInclude(j => j!.CustomCharges)
            .FirstOrDefaultAsync(l => l.Id == laborItemId && !l.IsDeleted, ct);
        if (labor is null || labor.Job is null || !CanReach(labor.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested labor line does not exist.");

        var job = labor.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Labor items cannot be updated on cancelled jobs.");
        if ((request.LaborRateId.HasValue || request.EstimatedHours.HasValue || request.ActualHours.HasValue || request.SetCustomerPrice)
            && (await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(labor))
            return JobLineResult.BadRequest(BilledLineEditMessage);

        // Choosing the current rate again is a no-op, so the existing override and member pricing
        // survive.
        if (request.LaborRateId.HasValue && request.LaborRateId.Value != labor.LaborRateId)
        {
            var newRate = await _context.LaborRates.FirstOrDefaultAsync(
                lr => lr.Id == request.LaborRateId.Value && lr.OrganizationId == job.OrganizationId, ct);
            if (newRate is null)
                return JobLineResult.BadRequest("No labor rate with this id exists in your organization.");
            labor.LaborRateId = newRate.Id;
            // A new rate brings its own employee cost and clears the customer price override.
            labor.EmployeeCost = newRate.EmployeeCost ?? 0m;
            labor.CustomerPriceOverride = null;
            // Member pricing is reapplied with a multiplier of 1 for the new rate.
            MemberPricing.ApplyToNewLaborItem(
                labor,
                newRate,
                await MemberPricing.IsCustomerActiveMemberAsync(_context, job.CustomerId, ct),
                null,
                1m);
        }
        if (request.EstimatedHours is { } estimated)
            labor.EstimatedHours = estimated;
        // Example: recording 2.5 hours marks the line Completed; setting 0 moves a Completed or
        // InProgress line back to Planned; any other status is kept.
        if (request.ActualHours is { } actual)
        {
            labor.ActualHours = actual;
            // Real hours recorded complete the line; clearing them reverts it to Planned.
            if (labor.ActualHours > 0m) labor.Status = LaborItemStatus.Completed;
            else if (labor.Status is LaborItemStatus.Completed or LaborItemStatus.InProgress)
                labor.Status = LaborItemStatus.Planned;
        }
        if (request.Notes is not null)
            labor.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        // The flag lets the caller clear the override by sending a null price, which a plain
        // nullable field could not express. A null price leaves the member flag as it was.
        if (request.SetCustomerPrice)
        {
            labor.CustomerPriceOverride = request.CustomerPrice;
            // A manual customer price replaces any member price.
            if (request.CustomerPrice is not null)
                labor.IsMemberPrice = false;
        }

        // Only positive hours, and only when the lifecycle service is available, trigger the job
        // auto-start.
        if (request.ActualHours is > 0m && _lifecycle is not null)
            await _lifecycle.AutoStartJobAsync(job, actor.Email, ActorName(actor), "labor hours recorded");

        job.ModifiedBy = actor.Email;
        // Totals are recalculated after all field edits so they use the final hours, rate and
        // override.
        RecalculateJobStoredTotals(job);
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(labor.Id, null, null);
    }

    /// <summary>
    /// Soft-deletes a labor line that is not billed. The flag is set before the totals
    /// recalculation so that the line drops out of the labor price.
    /// </summary>
    public async Task<JobLineResult> RemoveLaborAsync(
        int laborItemId,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var labor = await _context.LaborItems
            .Include(l => l.Job).ThenInclude(j => j!.LaborItems)
            .Include(l => l.Job).ThenInclude(j => j!.Items)
            .Include(l => l.Job).ThenInclude(j => j!.CustomCharges)
            .FirstOrDefaultAsync(l => l.Id == laborItemId && !l.IsDeleted, ct);
        if (labor is null || labor.Job is null || !CanReach(labor.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested labor line does not exist.");

        var job = labor.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot delete labor on a cancelled job.");
        if ((await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(labor))
            return JobLineResult.BadRequest(BilledLineDeleteMessage);

        labor.IsDeleted = true;
        RecalculateJobStoredTotals(job);
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.MaterialNote,
            "Labor removed: " + labor.Description, actor.Email, ActorName(actor));
        job.ModifiedBy = actor.Email;
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(labor.Id, null, null);
    }

    /// <summary>
    /// Adds a zero-cost custom charge, then recomputes the job's charge total from its loaded
    /// charges.
    /// </summary>
    public async Task<JobLineResult> AddChargeAsync(
        int jobId,
        AddJobChargeRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        if (string.IsNullOrWhiteSpace(request.Name))
            return JobLineResult.BadRequest("A charge name is required.");
        // Zero is allowed, so free charges can be recorded.
        if (request.Price < 0m)
            return JobLineResult.BadRequest("Price cannot be negative.");

        // Only the charges collection is loaded, since only the charge total is recomputed here.
        var job = await _context.Jobs.Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId, ct);
        if (job is null || !CanReach(job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested job does not exist.");
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot add charges to a cancelled job.");

        var charge = new CustomCharge
        {
            JobId = job.Id,
            Name = request.Name,
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description,
            Price = request.Price,
            Cost = 0m,
            CreatedBy = actor.Email,
        };
        _context.CustomCharges.Add(charge);
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.MaterialNote,
            $"Custom charge added: {request.Name} ({request.Price:C})", actor.Email, ActorName(actor));
        await _context.SaveChangesAsync(ct);

        // The total is recomputed after the first save, from non-deleted charges by their
        // effective price, and written by a second save.
        job.CustomChargesTotal = job.CustomCharges.Where(c => !c.IsDeleted).Sum(c => c.EffectivePrice);
        job.ModifiedBy = actor.Email;
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(charge.Id, null, null);
    }

    /// <summary>
    /// Partial charge edit: null fields stay unchanged. Any edit, even to the description, is
    /// refused once the charge is billed.
    /// </summary>
    public async Task<JobLineResult> UpdateChargeAsync(
        int chargeId,
        UpdateJobChargeRequest request,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var charge = await _context.CustomCharges
            .Include(c => c.Job).ThenInclude(j => j!.CustomCharges)
            .FirstOrDefaultAsync(c => c.Id == chargeId && !c.IsDeleted, ct);
        if (charge is null || charge.Job is null || !CanReach(charge.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested charge does not exist.");

        var job = charge.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot modify charges on a cancelled job.");
        if ((await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(charge))
            return JobLineResult.BadRequest(BilledLineEditMessage);
        if (request.Price is < 0m)
            return JobLineResult.BadRequest("Price cannot be negative.");

        if (request.Name is not null)
        {
            // A supplied but blank name is refused, while a null name means "leave it". This check
            // runs after the billed and price checks.
            if (string.IsNullOrWhiteSpace(request.Name))
                return JobLineResult.BadRequest("A charge name is required.");
            charge.Name = request.Name;
        }
        if (request.Price is { } price)
            charge.Price = price;
        if (request.Description is not null)
            charge.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description;

        charge.ModifiedDate = DateTime.UtcNow;
        charge.ModifiedBy = actor.Email;

        // Recomputed from the job's loaded charges, so the edited price of this tracked charge is
        // included.
        job.CustomChargesTotal = job.CustomCharges.Where(c => !c.IsDeleted).Sum(c => c.EffectivePrice);
        job.ModifiedBy = actor.Email;
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(charge.Id, null, null);
    }

    /// <summary>
    /// Soft-deletes a charge that is not billed and recomputes the charge total without it.
    /// </summary>
    public async Task<JobLineResult> RemoveChargeAsync(
        int chargeId,
        ApplicationUser actor,
        bool actorIsSystemAdmin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var charge = await _context.CustomCharges
            .Include(c => c.Job).ThenInclude(j => j!.CustomCharges)
            .FirstOrDefaultAsync(c => c.Id == chargeId && !c.IsDeleted, ct);
        if (charge is null || charge.Job is null || !CanReach(charge.Job, actor, actorIsSystemAdmin))
            return JobLineResult.NotFound("The requested charge does not exist.");

        var job = charge.Job;
        if (job.Status == JobStatus.Cancelled)
            return JobLineResult.BadRequest("Cannot modify charges on a cancelled job.");
        if ((await _invoicedLines.GetBilledLineSetsAsync(job.Id, ct)).IsBilled(charge))
            return JobLineResult.BadRequest(BilledLineDeleteMessage);

        charge.IsDeleted = true;
        // Logged as a general note, unlike the other line edits, which log material notes.
        _jobWorkflow.AddJobUpdateEntry(job.Id, JobUpdateType.GeneralNote,
            "Custom charge '" + charge.Name + "' removed", actor.Email, ActorName(actor));
        // Excludes the removed charge by id as well as by the deleted flag.
        job.CustomChargesTotal = job.CustomCharges.Where(c => c.Id != chargeId && !c.IsDeleted).Sum(c => c.EffectivePrice);
        job.ModifiedBy = actor.Email;
        await _context.SaveChangesAsync(ct);
        return JobLineResult.Ok(charge.Id, null, null);
    }

    // ---------- helpers ----------

    /// <summary>Whether the template or its parent has add-on groups with at least one non-deleted option.</summary>
    private async Task<bool> HasEffectiveAddOnsAsync(ItemTemplate template, CancellationToken ct)
    {
        // Checks the template's own add-on groups and its parent's, limited to the template's
        // organization. A group counts only if it has at least one non-deleted option.
        var attachIds = new List<int> { template.Id };
        if (template.ParentTemplateId.HasValue)
            attachIds.Add(template.ParentTemplateId.Value);
        return await _context.ItemTemplateModifierGroups.AnyAsync(g =>
            attachIds.Contains(g.ItemTemplateId) && g.OrganizationId == template.OrganizationId
            && g.Options.Any(o => !o.IsDeleted), ct);
    }

    /// <summary>
    /// The item template's own base cost (Cost / Unit Cost / UnitCost / VendorCost property
    /// names) — copied onto a new line when the editor doesn't supply one.
    /// </summary>
    private async Task<decimal?> GetTemplateBaseCostAsync(int itemTemplateId, CancellationToken ct)
    {
        // The query has no ordering, so when a template has several of these properties, this
        // array's order does not decide which value is read.
        string[] costNames = { "Cost", "Unit Cost", "UnitCost", "VendorCost" };
        var raw = await _context.ItemTemplateProperties
            .Where(p => p.ItemTemplateId == itemTemplateId && costNames.Contains(p.PropertyName))
            .Select(p => p.PropertyValue).FirstOrDefaultAsync(ct);
        // A missing or unparsable value gives null, and the caller then falls back to 0. Parsing
        // uses the current culture.
        return decimal.TryParse(raw, out var cost) ? cost : null;
    }

    private async Task SoftDeleteModifierSelectionsAsync(int jobItemId, CancellationToken ct)
    {
        // Loads every selection for the line, including ones already deleted, and flags them in
        // the context only. The caller's later save writes them.
        var selections = await _context.JobItemModifierSelections
            .Where(s => s.JobItemId == jobItemId).ToListAsync(ct);
        foreach (var selection in selections)
            selection.IsDeleted = true;
    }

    /// <summary>
    /// Rebuilds the job's stored totals in memory from the loaded collections only; the caller must
    /// save. A collection that was not loaded counts as empty.
    /// </summary>
    private static void RecalculateJobStoredTotals(Job job)
    {
        var activeItems = job.Items?.Where(i => !i.IsDeleted).ToList() ?? new List<JobItem>();
        var activeLabor = job.LaborItems?.Where(l => !l.IsDeleted).ToList() ?? new List<LaborItem>();
        var activeCharges = job.CustomCharges?.Where(c => !c.IsDeleted).ToList() ?? new List<CustomCharge>();

        job.MaterialPrice = activeItems.Sum(i => i.TotalPrice);
        job.EstimatedMaterialCost = activeItems.Sum(i => i.TotalCost);
        // Labor with recorded actual hours is billed from the actual total; lines with no actual
        // hours use the estimate-based total.
        job.LaborPrice = activeLabor.Sum(l => l.ActualHours > 0m ? l.ActualCustomerTotal : l.CustomerTotal);
        job.CustomChargesTotal = activeCharges.Sum(c => c.EffectivePrice);
    }
}
