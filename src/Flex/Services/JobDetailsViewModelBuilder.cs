/*
 * Builds the view model for a job's details page from a loaded `Job` entity and the current user's
 * claims. `Build` calls one builder per page section, and the header, financial summary, materials
 * and transferred-items builders can also be called on their own. Several optional inputs change
 * the results: organization settings, per-line pricing statuses, the sets of lines already billed,
 * and a precomputed unbilled delta. When these are absent, the builders fall back to defaults:
 * counter-sales mode on, no billed lines, and an uninvoiced amount derived from invoice subtotals.
 * Navigation collections that are null are treated as empty, and edit and visibility flags come
 * from `user.HasPermission` checks combined with the job status.
 */
using System.Security.Claims;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels.Jobs.Details;
using JobDetails = Flex.ViewModels.Jobs.Details;
using PricingStatusType = Flex.Services.LinePricingStatus;

namespace Flex.Services;

/// <summary>
/// Holds the injected invoiced-line service as its only state, so the same instance can build
/// models for any number of jobs.
/// </summary>
public class JobDetailsViewModelBuilder
{
    /// <summary>
    /// Used only by `BuildHeader`, to compute the unbilled delta when billed-line sets are supplied
    /// without a precomputed delta.
    /// </summary>
    private readonly IInvoicedLineService _invoicedLineService;

    public JobDetailsViewModelBuilder(IInvoicedLineService invoicedLineService)
    {
        _invoicedLineService = invoicedLineService;
    }

    /// <summary>
    /// Assembles every section of the page. Only the header and financial summary see the
    /// precomputed delta, and the billed-line sets flow to the header, materials, labor and
    /// custom-charges sections.
    /// </summary>
    public JobDetailsViewModel Build(Job job, ClaimsPrincipal user, OrganizationSettings? orgSettings = null, IReadOnlyDictionary<int, PricingStatusType>? pricingStatuses = null, BilledLineSets? billedLines = null, UnbilledDelta? precomputedDelta = null)
    {
        // The summary is built before the object initializer so that the same instance can be
        // stored and its `AmountDue` handed to the invoices section.
        var financialSummary = BuildFinancialSummary(job, user, precomputedDelta);
        // This is narrower than the flag of the same name in the header and summary. It needs a
        // precomputed delta with more than five cents unbilled or at least one tier credit, plus a
        // non-draft, non-cancelled invoice. For example, a delta subtotal of 0.04 with no credits
        // gives false, so `RelatedInvoices` gets a null ticket balance.
        var hasFinalizedInvoices = precomputedDelta != null
            ? (precomputedDelta.Subtotal > 0.05m || precomputedDelta.TierCredits.Count > 0) && (job.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) ?? false)
            : false;

        return new JobDetailsViewModel
        {
            Header = BuildHeader(job, user, orgSettings, billedLines, precomputedDelta),
            JobInfo = BuildJobInfo(job),
            CustomerInfo = BuildCustomerInfo(job, user),
            FinancialSummary = financialSummary,
            Materials = BuildMaterials(job, user, pricingStatuses, orgSettings, billedLines),
            Labor = BuildLabor(job, user, billedLines, orgSettings),
            CustomCharges = BuildCustomCharges(job, user, billedLines),
            Timeline = BuildTimeline(job, user),
            TransferredItems = BuildTransferredItems(job, user),
            RelatedInvoices = BuildRelatedInvoices(job, user, hasFinalizedInvoices ? financialSummary.AmountDue : null),
            PreInspection = BuildPreInspection(job, user),
            EstimateOptions = BuildEstimateOptions(job, user)
        };
    }

    /// <summary>
    /// Computes the job-level flags and totals shown in the page header: invoice state, delivery
    /// and labor progress, and which actions (edit, cancel, return, refund) the page offers.
    /// </summary>
    public JobHeaderViewModel BuildHeader(Job job, ClaimsPrincipal user, OrganizationSettings? orgSettings = null, BilledLineSets? billedLines = null, UnbilledDelta? precomputedDelta = null)
    {
        var hasInvoices = job.Invoices != null && job.Invoices.Any();
        // The latest invoice is chosen by creation date across every status, drafts and cancelled
        // ones included.
        var latestInvoice = job.Invoices?.OrderByDescending(i => i.CreatedDate).FirstOrDefault();
        var hasPaidOrSentInvoices = job.Invoices?.Any(i =>
            i.Status == InvoiceStatus.Paid ||
            i.Status == InvoiceStatus.Sent ||
            i.Status == InvoiceStatus.PartiallyPaid ||
            i.Status == InvoiceStatus.Overdue) == true;

        // A non-draft, non-cancelled invoice also overrides the whole `CanCancel` expression. It
        // switches `DraftInvoiceExpectedSubtotal` to the uninvoiced amount instead of the full job
        // price.
        var hasFinalizedInvoices = job.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) == true;
        // Sums the subtotals (not totals) of finalized invoices. This value also feeds the last
        // fallback for the uninvoiced amount below.
        var totalInvoiced = job.Invoices?.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled).Sum(i => i.Subtotal) ?? 0m;

        // The precomputed delta subtotal wins. Otherwise the service computes a delta from the
        // billed-line sets. Without either, it is the job price minus invoiced subtotals, floored
        // at zero: a price of 500 against 520 invoiced gives 0, not -20.
        var uninvoicedAmount = precomputedDelta?.Subtotal
            ?? (billedLines != null
                ? _invoicedLineService.ComputeUnbilledDelta(job, billedLines).Subtotal
                : Math.Max(0m, job.TotalPrice - totalInvoiced));

        // Takes the first draft in collection order, not the newest one.
        var draftInvoice = job.Invoices?.FirstOrDefault(i => i.Status == InvoiceStatus.Draft);

        // Calculate progress stats
        var totalItemsRequired = job.Items?.Sum(ji => ji.Quantity) ?? 0;
        // Delivered quantity also gates `HasReturnableItems`: a completed transfer alone is not
        // enough unless some quantity has been delivered.
        var totalItemsDelivered = job.Items?.Sum(ji => ji.DeliveredQuantity) ?? 0;
        // Only transfers in Pending, Picking or InTransit status count toward in-transit quantity.
        // This is a narrower set than the "not completed, cancelled or rejected" filter used by
        // the transfer actions and materials section.
        var totalItemsInTransit = 0;
        if (job.Transfers != null)
        {
            var activeTransfers = job.Transfers.Where(t => t.Status == TransferStatus.Pending || t.Status == TransferStatus.Picking || t.Status == TransferStatus.InTransit);
            foreach (var transfer in activeTransfers)
            {
                if (transfer.TransferItems != null)
                {
                    totalItemsInTransit += transfer.TransferItems.Sum(ti => ti.Quantity);
                }
            }
        }

        // Progress counts every labor line, deleted ones included, since no `IsDeleted` filter is
        // applied here.
        var totalLaborItems = job.LaborItems?.Count ?? 0;
        var completedLaborItems = job.LaborItems?.Count(l => l.Status == LaborItemStatus.Completed) ?? 0;

        // Assignees skip deleted assignments. They sort by schedule group order, with ungrouped
        // ones last via `int.MaxValue`, then by first and last name, and show the trimmed full
        // name, else the email, else "?". `CanCancel` excludes Completed and Cancelled jobs. It
        // then allows early statuses, payment status other than "Paid" or "Partial", or an applied
        // deposit with only draft or cancelled invoices. Because `&&` binds tighter than `||`, the
        // payment check is one alternative. `HasReturnableItems` also accepts, when counter-sales
        // mode is explicitly off, a billed Active or Used line with quantity left: 10 ordered, 4
        // delivered and 3 moving leaves 3.
        return new JobHeaderViewModel
        {
            CounterSalesMode = orgSettings?.CounterSalesMode ?? true,
            JobId = job.Id,
            JobNumber = job.JobNumber,
            Description = job.Description,
            Status = job.Status,
            JobStatusDefinition = job.JobStatusDefinition,
            ScheduledDate = job.ScheduledDate,
            ScheduledDurationMinutes = job.ScheduledDurationMinutes,
            Assignees = (job.Assignments ?? Enumerable.Empty<JobAssignment>())
                .Where(a => !a.IsDeleted)
                .OrderBy(a => a.ScheduleGroup?.DisplayOrder ?? int.MaxValue)
                .ThenBy(a => a.User?.FirstName)
                .ThenBy(a => a.User?.LastName)
                .Select(a => new JobAssigneeViewModel
                {
                    AssignmentId = a.Id,
                    UserId = a.UserId,
                    DisplayName = a.User is { } u
                        ? (u.FirstName + " " + u.LastName).Trim() is { Length: > 0 } n ? n : u.Email ?? "?"
                        : "?",
                    ScheduleGroupId = a.ScheduleGroupId,
                    ScheduleGroupName = a.ScheduleGroup?.Name,
                    ScheduleGroupColor = a.ScheduleGroup?.ColorHex,
                })
                .ToList(),
            StartDate = job.StartDate,
            CompletedDate = job.CompletedDate,
            HasInvoices = hasInvoices,
            LatestInvoiceId = latestInvoice?.Id,
            CanEdit = job.Status == JobStatus.Estimated || job.Status == JobStatus.Draft || job.Status == JobStatus.Queued,
            CanCancel = (job.Status != JobStatus.Completed && job.Status != JobStatus.Cancelled && (job.Status == JobStatus.Estimated || job.Status == JobStatus.Draft || job.Status == JobStatus.Queued || job.Status == JobStatus.WaitingForApproval || job.PaymentStatus != "Paid" && job.PaymentStatus != "Partial" || (job.DownPaymentAppliedUtc != null && (job.Invoices?.All(i => i.Status == InvoiceStatus.Draft || i.Status == InvoiceStatus.Cancelled) ?? false)))) && !hasFinalizedInvoices,
            CanViewFinancials = user.HasPermission("ViewJobFinancials"),
            HasAnyCharges = job.Items?.Any() == true || job.LaborItems?.Any() == true || job.CustomCharges?.Any() == true,
            PaymentStatus = job.PaymentStatus,
            HasPaidOrSentInvoices = hasPaidOrSentInvoices,
            TotalItemsRequired = totalItemsRequired,
            TotalItemsDelivered = totalItemsDelivered,
            TotalItemsInTransit = totalItemsInTransit,
            HasOutstandingInvoiceBalance = job.Invoices?.Any(i => i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Draft && i.BalanceDue > 0.005m) == true,
            HasTransfers = job.Transfers?.Any() == true,
            HasRealTransfers = job.Transfers?.Any(t => t.Notes == null || (!t.Notes.StartsWith("Counter sale for Job #") && !t.Notes.StartsWith("Direct sale for Job #"))) == true,
            HasCompletedTransfers = job.Transfers?.Any(t => t.Status == TransferStatus.Completed) == true,
            HasReturnableItems = job.Transfers?.Any(t => t.Status == TransferStatus.Completed) == true && totalItemsDelivered > 0
                                 || (orgSettings?.CounterSalesMode == false && billedLines != null && job.Items is { } jiList
                                     && jiList.Any(i => !i.IsDeleted && (i.Status == JobItemStatus.Active || i.Status == JobItemStatus.Used) && billedLines.IsBilled(i) && (i.Quantity - i.DeliveredQuantity - JobTransferStock.MovingQuantityFor(job, i.Id)) > 0)),
            HasRefundableServiceLines = job.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) == true &&
                (job.LaborItems?.Any(l => !l.IsDeleted) == true || job.CustomCharges?.Any(c => !c.IsDeleted) == true),
            TotalLaborItems = totalLaborItems,
            CompletedLaborItems = completedLaborItems,
            HasMultipleOptions = job.HasMultipleOptions,
            OptionCount = job.EstimateOptions?.Count ?? 0,
            SelectedOptionId = job.SelectedOptionId,
            SelectedOptionName = job.SelectedOption?.Name,
            TotalInvoiced = totalInvoiced,
            UninvoicedAmount = uninvoicedAmount,
            HasFinalizedInvoices = hasFinalizedInvoices,
            HasPendingTierAdjustments = precomputedDelta?.TierCredits.Count > 0,
            HasDraftInvoice = draftInvoice != null,
            DraftInvoiceId = draftInvoice?.Id,
            DraftInvoiceSubtotal = draftInvoice?.Subtotal ?? 0m,
            DraftInvoiceExpectedSubtotal = hasFinalizedInvoices ? uninvoicedAmount : job.TotalPrice,
            JobTotalPrice = job.TotalPrice,
            CustomerEmail = job.Customer?.Email,
            CustomerName = job.Customer?.Name,
            PendingTransferActions = BuildTransferActions(job)
        };
    }

    /// <summary>
    /// Produces at most one button per transfer that is not completed, cancelled or rejected. The
    /// button depends on the transfer's status and whether its remaining items are confirmed.
    /// </summary>
    private List<TransferActionInfo> BuildTransferActions(Job job)
    {
        var actions = new List<TransferActionInfo>();

        // A job with no transfer collection gets an empty list rather than null, so callers can
        // bind it directly.
        if (job.Transfers == null)
        {
            return actions;
        }

        var activeTransfers = job.Transfers
            .Where(t => t.Status != TransferStatus.Completed
             && t.Status != TransferStatus.Cancelled
             && t.Status != TransferStatus.Rejected)
            .ToList();

        foreach (var transfer in activeTransfers)
        {
            // Delivered and failed items are excluded, so confirmation is judged only on items
            // still to be handled.
            var activeItems = transfer.TransferItems?
                .Where(ti => ti.Status != TransferItemStatus.Delivered && ti.Status != TransferItemStatus.Failed)
                .ToList() ?? new List<LocationTransferItem>();

            // Confirmation requires at least one remaining item, each either scanned or picked in
            // full. For example, quantity 5 with 5 picked counts even unscanned. A pending
            // transfer whose items are all delivered or failed therefore still shows "Confirm
            // Items".
            var fullyConfirmed = activeItems.Any()
                && activeItems.All(ti => ti.Scanned || (ti.QuantityPicked ?? 0) >= ti.Quantity);

            if (transfer.Status == TransferStatus.Pending && !fullyConfirmed)
            {
                actions.Add(new TransferActionInfo
                {
                    TransferId = transfer.Id,
                    TransferLabel = $"Transfer #{transfer.Id}",
                    NextAction = "confirm",
                    ButtonLabel = "Confirm Items",
                    ButtonClass = "btn-warning",
                    IconClass = "fa-clipboard-check"
                });
            }
            else if (transfer.Status == TransferStatus.Pending && fullyConfirmed)
            {
                actions.Add(new TransferActionInfo
                {
                    TransferId = transfer.Id,
                    TransferLabel = $"Transfer #{transfer.Id}",
                    NextAction = "startTransit",
                    ButtonLabel = "Start Transit",
                    ButtonClass = "btn-primary",
                    IconClass = "fa-shipping-fast"
                });
            }
            else if (transfer.Status == TransferStatus.Picking || transfer.Status == TransferStatus.InTransit)
            {
                actions.Add(new TransferActionInfo
                {
                    TransferId = transfer.Id,
                    TransferLabel = $"Transfer #{transfer.Id}",
                    NextAction = "complete",
                    ButtonLabel = "Mark Delivered",
                    ButtonClass = "btn-success",
                    IconClass = "fa-check-circle"
                });
            }
        }

        return actions;
    }

    /// <summary>
    /// Copies scheduling, address and note fields straight from the job, with no derivation.
    /// </summary>
    private JobInfoViewModel BuildJobInfo(Job job)
    {
        return new JobInfoViewModel
        {
            JobType = job.JobType,
            CreatedDate = job.CreatedDate,
            ScheduledDate = job.ScheduledDate,
            StartDate = job.StartDate,
            CompletedDate = job.CompletedDate,
            CustomerAddress = job.CustomerAddress,
            Notes = job.Notes
        };
    }

    /// <summary>
    /// Copies the customer's profile onto the page together with the customer and store-credit
    /// management permissions. The job's own `CustomerId` is used rather than the customer entity's
    /// key.
    /// </summary>
    private CustomerInfoViewModel BuildCustomerInfo(Job job, ClaimsPrincipal user)
    {
        var customer = job.Customer;

        return new CustomerInfoViewModel
        {
            JobId = job.Id,
            CanManageCustomers = user.HasPermission("ManageCustomers"),
            CanManageStoreCredit = user.HasPermission("ManageStoreCredit"),
            StoreCreditBalance = customer.StoreCreditBalance,
            CustomerId = job.CustomerId,
            Name = customer.Name,
            CompanyName = customer.CompanyName,
            Phone = customer.Phone,
            Email = customer.Email,
            CustomerStatus = customer.CustomerStatus,
            CustomerType = customer.CustomerType,
            PrimaryContact = customer.PrimaryContact,
            MobilePhone = customer.MobilePhone,
            Address = customer.Address,
            Address2 = customer.Address2,
            City = customer.City,
            State = customer.State,
            PostalCode = customer.PostalCode,
            Country = customer.Country,
            TaxId = customer.TaxId,
            IsTaxExempt = customer.IsTaxExempt,
            PriceTier = customer.PriceTier,
            PaymentTerms = customer.PaymentTerms,
            CreditLimit = customer.CreditLimit,
            IsActive = customer.IsActive,
            WarningNotes = customer.WarningNotes,
            Notes = customer.Notes
        };
    }

    /// <summary>
    /// Computes the money totals for the job: category totals, job discount, tax, profit, and
    /// payments against the amount due. It also computes the down-payment flags. `Build` reuses the
    /// result and passes its `AmountDue` to the invoices section.
    /// </summary>
    public FinancialSummaryViewModel BuildFinancialSummary(Job job, ClaimsPrincipal user, UnbilledDelta? precomputedDelta = null)
    {
        var canViewFinancials = user.HasPermission("ViewJobFinancials");
        var hasInvoices = job.Invoices != null && job.Invoices.Any();
        // Any invoice at all, even a draft or cancelled one, locks the job-level discount.
        var canEditJobDiscount = !hasInvoices && user.HasPermission("ManageJobs");

        // Track job-level totals (current job state)
        // Cost = UnitCost (employee internal cost), Total = TotalPrice (customer price)
        var materialsCost = job.Items?.Sum(m => m.UnitCost * m.Quantity) ?? 0;
        // Cost multiplies unit cost by quantity, but price uses each line's stored `TotalPrice`,
        // so line discounts show only on the price side.
        var materialsTotal = job.Items?.Sum(m => m.TotalPrice) ?? 0;

        var hasFinalizedInvoices = job.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) == true;
        // Once finalized invoices exist, tier credits and tier adjustments already issued are
        // taken off the materials total. Every figure derived from it then reflects them,
        // including subtotal, tax base and profit.
        if (hasFinalizedInvoices && precomputedDelta != null)
        {
            materialsTotal -= (precomputedDelta.TierCreditTotal + precomputedDelta.IssuedTierAdjustmentTotal);
        }
        // A labor line switches from estimated to actual cost and price as soon as it has any
        // actual hours logged. `BuildLabor` uses the same rule.
        var laborCost = job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0;
        var laborTotal = job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal) ?? 0;

        // Custom charges (no cost component)
        var customChargesTotal = job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0;

        // Calculate financial totals
        var subtotal = materialsTotal + laborTotal + customChargesTotal;
        // The factor is a multiplier on the subtotal. For example, a subtotal of 1000 with a
        // factor of 0.9 gives a discount of 100.
        var jobDiscountFactor = job.JobDiscountFactor;
        var jobDiscountApplied = subtotal * (1m - jobDiscountFactor);

        // Tax calculation — compute the taxable base from per-dimension flags relative
        // to the SAME factored amounts shown in Subtotal and displayed as the per-category
        // Discount parenthetical. The whole job bucket is tax-exempt when none of the three
        // taxable flags is on; individual categories can be opted in/out independently.
        var taxRate = job.TaxRate;
        // Worked example: materials 600, labor 400, only materials taxed, factor 0.9, rate 8
        // percent. The base is 600 × 0.9 = 540, tax is 43.20, and the total is 1000 − 100 + 43.20
        // = 943.20.
        var taxableBase = 0m;
        if (job.TaxMaterials) taxableBase += materialsTotal;
        if (job.TaxLabor) taxableBase += laborTotal;
        if (job.TaxCustomCharges) taxableBase += customChargesTotal;
        taxableBase *= jobDiscountFactor;
        var taxAmount = taxableBase * (taxRate / 100m);
        var total = subtotal - jobDiscountApplied + taxAmount;

        // Check if any items have discounts (line-level)
        var hasLineDiscounts = (job.Items?.Any(i => i.DiscountPercent > 0 || i.DiscountAmount > 0) == true) ||
                              (job.LaborItems?.Any(l => l.DiscountPercent > 0 || l.DiscountAmount > 0) == true) ||
                              (job.CustomCharges?.Any(c => c.DiscountPercent > 0 || c.DiscountAmount > 0) == true);

        // Profit calculations
        var totalCost = materialsCost + laborCost; // Custom charges have no cost
        // Custom charges count fully as profit because they carry no cost.
        var grossProfit = total - totalCost;
        // A zero or negative total yields a margin of 0 instead of dividing by zero.
        var profitMargin = total > 0 ? (grossProfit / total) * 100 : 0;

        // Payment tracking
        // Exclude consolidated invoices/statements — their AmountPaid mirrors the
        // underlying ticket invoices, which are already counted individually.
        var ticketInvoices = job.Invoices?
            .Where(i => !i.IsConsolidatedInvoice)
            .ToList();
        // Payments include store credit applied as well as cash paid. Invoices are summed whatever
        // their status, consolidated ones excepted.
        var amountPaid = ticketInvoices?.Sum(i => i.AmountPaid + i.StoreCreditApplied) ?? 0;

        var amountDue = total - amountPaid;

        // When nothing is left unbilled and no tier credits are pending, the amount due becomes
        // the sum of balances on finalized ticket invoices. This replaces the computed total minus
        // payments, so invoice-side adjustments show through.
        if (hasFinalizedInvoices && precomputedDelta != null && !precomputedDelta.HasUnbilledLines && precomputedDelta.TierCredits.Count == 0)
        {
            amountDue = ticketInvoices?.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled).Sum(i => i.BalanceDue) ?? amountDue;
        }

        // Down payment: on a job that is not cancelled, a deposit not yet applied
        // to an invoice is counted against the amount due.
        if (job.DownPaymentAmount is > 0 && job.Status != JobStatus.Cancelled)
        {
            // Once applied, the invoice's own balance already reflects the deposit.
            var downPaymentOutstanding = !job.DownPaymentAppliedUtc.HasValue;
            // The deposit never pushes the amount due below zero and never changes one that is
            // already negative. Due 300 with a 500 deposit becomes 0, and due −50 stays −50.
            if (downPaymentOutstanding)
                amountDue -= Math.Min(job.DownPaymentAmount.Value, Math.Max(0m, amountDue));
        }

        // Estimates, drafts and jobs awaiting approval hide the detailed financial breakdown.
        var showDetailedFinancials = job.Status != JobStatus.Estimated && job.Status != JobStatus.Draft && job.Status != JobStatus.WaitingForApproval;

        // A cancelled job still holding an unapplied deposit is flagged, and users with
        // `ManageJobs` may clear it.
        var downPaymentOnCancelledJob = job.Status == JobStatus.Cancelled
            && job.DownPaymentAmount is > 0
            && !job.DownPaymentAppliedUtc.HasValue;

        var canEditDownPayment = !hasInvoices
            && !job.DownPaymentAppliedUtc.HasValue
            && job.Status != JobStatus.Cancelled
            && user.HasPermission("ManageJobs");

        // Offered when cancelling a live job with a deposit that is unapplied, or applied while
        // every existing invoice (at least one) is still a draft.
        var downPaymentOfferedOnCancel = job.DownPaymentAmount is > 0
            && job.Status != JobStatus.Cancelled
            && (!job.DownPaymentAppliedUtc.HasValue
                || (job.Invoices != null && job.Invoices.Any() && job.Invoices.All(i => i.Status == InvoiceStatus.Draft)));

        return new FinancialSummaryViewModel
        {
            JobId = job.Id,
            CanViewFinancials = canViewFinancials,
            MaterialsTotal = materialsTotal,
            MaterialsCost = materialsCost,
            LaborTotal = laborTotal,
            LaborCost = laborCost,
            CustomChargesTotal = customChargesTotal,
            Subtotal = subtotal,
            HasJobDiscount = jobDiscountApplied > 0,
            JobDiscountPercent = job.DiscountPercent,
            JobDiscountAmountConfigured = job.DiscountAmount,
            JobDiscountNote = job.DiscountNote,
            JobDiscountApplied = jobDiscountApplied,
            HasLineDiscounts = hasLineDiscounts,
            TaxRate = taxRate,
            TaxAmount = taxAmount,
            Total = total,
            TotalCost = totalCost,
            GrossProfit = grossProfit,
            ProfitMargin = profitMargin,
            AmountPaid = amountPaid,
            AmountDue = amountDue,
            ShowDetailedFinancials = showDetailedFinancials,
            HasInvoices = hasInvoices,
            CanEditJobDiscount = canEditJobDiscount,
            DownPaymentAmount = job.DownPaymentAmount,
            DownPaymentDate = job.DownPaymentDate,
            DownPaymentMethod = job.DownPaymentMethod,
            DownPaymentNote = job.DownPaymentNote,
            DownPaymentIsApplied = job.DownPaymentAppliedUtc.HasValue,
            CanEditDownPayment = canEditDownPayment,
            DownPaymentOnCancelledJob = downPaymentOnCancelledJob,
            DownPaymentOfferedOnCancel = downPaymentOfferedOnCancel,
            CanClearDownPayment = downPaymentOnCancelledJob && user.HasPermission("ManageJobs"),
            TaxMaterials = job.TaxMaterials,
            TaxLabor = job.TaxLabor,
            TaxCustomCharges = job.TaxCustomCharges
        };
    }

    /// <summary>
    /// Lists the job's material lines with their cost and price totals. It also returns which lines
    /// are tied up in open transfers and which are already billed.
    /// </summary>
    public JobMaterialsViewModel BuildMaterials(Job job, ClaimsPrincipal user, IReadOnlyDictionary<int, PricingStatusType>? pricingStatuses = null, OrganizationSettings? orgSettings = null, BilledLineSets? billedLines = null)
    {
        var materials = job.Items?.ToList() ?? new List<JobItem>();

        // Materials stay editable in every status except Cancelled, given `ManageJobs`.
        var canEditMaterials = job.Status != JobStatus.Cancelled && user.HasPermission("ManageJobs");

        // Get job item IDs that are in active transfers
        var jobItemIdsInActiveTransfers = new HashSet<int>();
        // A line counts as in an active transfer if any transfer not completed, cancelled or
        // rejected references it. Transfer items without a job-item id are ignored.
        if (job.Transfers != null)
        {
            var activeTransfers = job.Transfers.Where(t =>
                t.Status != TransferStatus.Completed &&
                t.Status != TransferStatus.Cancelled &&
                t.Status != TransferStatus.Rejected);

            foreach (var transfer in activeTransfers)
            {
                if (transfer.TransferItems != null)
                {
                    foreach (var transferItem in transfer.TransferItems)
                    {
                        if (transferItem.JobItemId.HasValue)
                        {
                            jobItemIdsInActiveTransfers.Add(transferItem.JobItemId.Value);
                        }
                    }
                }
            }
        }

        // Missing settings default counter-sales mode to on, and missing pricing statuses or
        // billed-line sets become empty collections, so the view never receives null.
        return new JobMaterialsViewModel
        {
            CounterSalesMode = orgSettings?.CounterSalesMode ?? true,
            JobId = job.Id,
            Materials = materials,
            CanEditMaterials = canEditMaterials,
            TotalCost = materials.Sum(m => m.UnitCost * m.Quantity),
            TotalPrice = materials.Sum(m => m.TotalPrice),
            JobItemIdsInActiveTransfers = jobItemIdsInActiveTransfers,
            PricingStatuses = pricingStatuses ?? new Dictionary<int, PricingStatusType>(),
            BilledLineIds = billedLines == null
                ? new HashSet<int>()
                : materials.Where(m => billedLines.IsBilled(m)).Select(m => m.Id).ToHashSet()
        };
    }

    /// <summary>
    /// Lists labor lines with hour and money totals, edit rights and billed-line ids.
    /// </summary>
    private JobLaborViewModel BuildLabor(Job job, ClaimsPrincipal user, BilledLineSets? billedLines = null, OrganizationSettings? orgSettings = null)
    {
        var laborItems = job.LaborItems?.ToList() ?? new List<LaborItem>();

        var canEditLabor = job.Status != JobStatus.Cancelled && user.HasPermission("ManageJobs");
        // Actual hours show only when settings exist with counter-sales mode explicitly off, and
        // the job is past the estimate and approval stages. Null settings hide them.
        var showActualHours = orgSettings?.CounterSalesMode == false
                              && job.Status != JobStatus.Estimated
                              && job.Status != JobStatus.WaitingForApproval;

        // The rate list is left empty here. Hour totals skip per-item rates, but lines with no
        // rate are included because null compares unequal to `PerItem`.
        return new JobLaborViewModel
        {
            JobId = job.Id,
            LaborItems = laborItems,
            AvailableLaborRates = new List<LaborRate>(),
            CanEditLabor = canEditLabor,
            TotalEstimatedHours = laborItems
                .Where(l => l.LaborRate?.RateType != LaborRateType.PerItem)
                .Sum(l => l.EstimatedHours),
            TotalActualHours = laborItems
                .Where(l => l.LaborRate?.RateType != LaborRateType.PerItem)
                .Sum(l => l.ActualHours),
            TotalLaborCost = laborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost),
            TotalLaborPrice = laborItems.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal),
            ShowActualHours = showActualHours,
            CounterSalesMode = orgSettings?.CounterSalesMode ?? true,
            BilledLineIds = billedLines == null
                ? new HashSet<int>()
                : laborItems.Where(l => billedLines.IsBilled(l)).Select(l => l.Id).ToHashSet()
        };
    }

    /// <summary>
    /// Lists custom charges with edit rights and billed ids. Note that `TotalCharges` sums `Price`,
    /// while the financial summary sums `EffectivePrice`.
    /// </summary>
    private CustomChargesViewModel BuildCustomCharges(Job job, ClaimsPrincipal user, BilledLineSets? billedLines = null)
    {
        var charges = job.CustomCharges?.ToList() ?? new List<CustomCharge>();

        var canEditCharges = job.Status != JobStatus.Cancelled && user.HasPermission("ManageJobs");

        return new CustomChargesViewModel
        {
            JobId = job.Id,
            CustomCharges = charges,
            CanEditCharges = canEditCharges,
            TotalCharges = charges.Sum(c => c.Price),
            BilledLineIds = billedLines == null
                ? new HashSet<int>()
                : charges.Where(c => billedLines.IsBilled(c)).Select(c => c.Id).ToHashSet()
        };
    }

    /// <summary>
    /// Orders job updates newest first. Any user with `ManageJobs` may add one, whatever the job
    /// status.
    /// </summary>
    private JobTimelineViewModel BuildTimeline(Job job, ClaimsPrincipal user)
    {
        var updates = job.Updates?.OrderByDescending(u => u.CreatedDate).ToList() ?? new List<JobUpdate>();

        var canAddUpdate = user.HasPermission("ManageJobs");

        return new JobTimelineViewModel
        {
            JobId = job.Id,
            Updates = updates,
            CanAddUpdate = canAddUpdate
        };
    }

    /// <summary>
    /// Returns every transfer, but the quantity total leaves out cancelled and rejected ones, so
    /// completed and in-progress transfers both count.
    /// </summary>
    public TransferredItemsViewModel BuildTransferredItems(Job job, ClaimsPrincipal user)
    {
        var transfers = job.Transfers?.ToList() ?? new List<LocationTransferLog>();

        var canManageTransfers = user.HasPermission("ManageTransfers");

        var totalItemsTransferred = transfers
            .Where(t => t.Status != TransferStatus.Cancelled && t.Status != TransferStatus.Rejected)
            .Sum(t => t.TransferItems?.Sum(ti => ti.Quantity) ?? 0);

        return new TransferredItemsViewModel
        {
            JobId = job.Id,
            Transfers = transfers,
            CanManageTransfers = canManageTransfers,
            TotalItemsTransferred = totalItemsTransferred
        };
    }

    private RelatedInvoicesViewModel BuildRelatedInvoices(Job job, ClaimsPrincipal user, decimal? ticketBalanceDue = null)
    {
        // Invoices are listed newest first. The totals below exclude only cancelled invoices, so
        // drafts count toward invoiced, paid and outstanding amounts. `ticketBalanceDue` is null
        // unless `Build` decided to pass the summary's amount due.
        var invoices = job.Invoices?.OrderByDescending(i => i.CreatedDate).ToList() ?? new List<Invoice>();

        // Only count non-voided invoices in totals
        var finalizedInvoices = invoices.Where(i =>
            i.Status != InvoiceStatus.Cancelled
        ).ToList();

        var canManageInvoices = user.HasPermission("ManageInvoices");

        return new RelatedInvoicesViewModel
        {
            JobId = job.Id,
            JobStatus = job.Status,
            Invoices = invoices,
            CanManageInvoices = canManageInvoices,
            TotalInvoiced = finalizedInvoices.Sum(i => i.Total),
            TotalPaid = finalizedInvoices.Sum(i => i.AmountPaid),
            TotalStoreCreditApplied = finalizedInvoices.Sum(i => i.StoreCreditApplied),
            TotalOutstanding = finalizedInvoices.Sum(i => i.BalanceDue),
            TicketBalanceDue = ticketBalanceDue,
            CustomerEmail = job.Customer?.Email
        };
    }

    /// <summary>
    /// Summarizes the job's pre-inspection: presence, template, completion counts and whether it
    /// can still be edited.
    /// </summary>
    private JobDetails.PreInspectionViewModel BuildPreInspection(Job job, ClaimsPrincipal user)
    {
        var inspection = job.PreInspection;
        var hasPreInspection = inspection is not null;
        var canManage = user.HasPermission("ManageJobs");

        var totalItems = inspection?.Items?.Count ?? 0;
        // An item counts as completed once its status value is non-empty.
        var completedItems = inspection?.Items?.Count(i => !string.IsNullOrEmpty(i.StatusValue)) ?? 0;
        // Editing is allowed in pre-work statuses and Cancelled, but only while the inspection is
        // unlocked. The `!` relies on `hasPreInspection` being checked first through short-circuit
        // evaluation.
        var isEditable = hasPreInspection &&
                         (job.Status == JobStatus.Estimated ||
                          job.Status == JobStatus.Draft ||
                          job.Status == JobStatus.Queued ||
                          job.Status == JobStatus.Cancelled ||
                          job.Status == JobStatus.WaitingForApproval) &&
                         inspection!.LockedDate == null;

        return new JobDetails.PreInspectionViewModel
        {
            JobId = job.Id,
            HasPreInspection = hasPreInspection,
            PreInspection = inspection,
            TemplateName = inspection?.Template?.Name,
            Status = inspection?.Status ?? InspectionCompletionStatus.NotStarted,
            TotalItems = totalItems,
            CompletedItems = completedItems,
            IsEditable = isEditable,
            CanManage = canManage
        };
    }

    /// <summary>
    /// Maps each estimate option and its material, labor and charge lines into display models, and
    /// decides whether options can still be managed.
    /// </summary>
    private JobDetails.EstimateOptionsViewModel BuildEstimateOptions(Job job, ClaimsPrincipal user)
    {
        var canManage = user.HasPermission("ManageJobs");
        // Unlike `CanEdit` in the header, option editing also stays open for Scheduled jobs, given
        // `ManageJobs`.
        var canEdit = canManage && (job.Status == JobStatus.Estimated || job.Status == JobStatus.Draft || job.Status == JobStatus.Queued || job.Status == JobStatus.WaitingForApproval || job.Status == JobStatus.Scheduled);

        var options = new List<JobDetails.EstimateOptionDetailViewModel>();
        if (job.EstimateOptions != null)
        {
            // Options and their child lines are each ordered by display order, and a null child
            // collection becomes an empty list.
            foreach (var opt in job.EstimateOptions.OrderBy(o => o.DisplayOrder))
            {
                var vm = new JobDetails.EstimateOptionDetailViewModel
                {
                    Id = opt.Id,
                    Name = opt.Name,
                    Description = opt.Description,
                    IsRecommended = opt.IsRecommended,
                    IsSelected = opt.IsSelected,
                    DisplayOrder = opt.DisplayOrder,
                    MaterialCost = opt.MaterialCost,
                    MaterialPrice = opt.MaterialPrice,
                    LaborCost = opt.LaborCost,
                    LaborPrice = opt.LaborPrice,
                    CustomChargesTotal = opt.CustomChargesTotal,
                    TotalCost = opt.TotalCost,
                    TotalPrice = opt.TotalPrice,
                    EstimatedProfit = opt.EstimatedProfit,
                    EstimatedMargin = opt.EstimatedMargin,
                    Materials = opt.Materials?.OrderBy(m => m.DisplayOrder).Select(m => new JobDetails.OptionMaterialViewModel
                    {
                        Id = m.Id,
                        ItemTemplateId = m.ItemTemplateId,
                        ItemTemplateName = m.ItemTemplate?.Name,
                        Description = m.Description,
                        Quantity = m.Quantity,
                        UnitCost = m.UnitCost,
                        UnitPrice = m.UnitPrice,
                        DiscountPercent = m.DiscountPercent,
                        TotalCost = m.TotalCost,
                        TotalPrice = m.TotalPrice,
                        Notes = m.Notes
                    }).ToList() ?? new List<JobDetails.OptionMaterialViewModel>(),
                    LaborItems = opt.LaborItems?.OrderBy(l => l.DisplayOrder).Select(l => new JobDetails.OptionLaborViewModel
                    {
                        Id = l.Id,
                        LaborRateId = l.LaborRateId,
                        LaborRateName = l.LaborRate?.Name,
                        Description = l.Description,
                        EstimatedHours = l.EstimatedHours,
                        EmployeeCostRate = l.EmployeeCostRate,
                        CustomerRate = l.CustomerRate,
                        OverheadFactor = l.OverheadFactor,
                        EstimatedCost = l.EstimatedCost,
                        CustomerTotal = l.CustomerTotal,
                        Notes = l.Notes
                    }).ToList() ?? new List<JobDetails.OptionLaborViewModel>(),
                    CustomCharges = opt.CustomCharges?.OrderBy(c => c.DisplayOrder).Select(c => new JobDetails.OptionChargeViewModel
                    {
                        Id = c.Id,
                        Name = c.Name,
                        Description = c.Description,
                        Price = c.Price,
                        Cost = c.Cost
                    }).ToList() ?? new List<JobDetails.OptionChargeViewModel>()
                };
                options.Add(vm);
            }
        }

        // `CanManageOptions` carries the status-restricted `canEdit`, not the bare permission
        // check.
        return new JobDetails.EstimateOptionsViewModel
        {
            JobId = job.Id,
            HasMultipleOptions = job.HasMultipleOptions,
            CanManageOptions = canEdit,
            JobStatus = job.Status,
            SelectedOptionId = job.SelectedOptionId,
            Options = options
        };
    }
}
