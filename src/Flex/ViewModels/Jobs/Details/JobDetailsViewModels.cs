using System.ComponentModel.DataAnnotations;
using System.Linq;
using Flex.Models;
using Flex.Services;

namespace Flex.ViewModels.Jobs.Details
{
    // Line-item sub-models for the Option Builder grid, one per line type (labor, charge).

    public class OptionLaborViewModel
    {
        /// <summary>
        /// Zero is the new-line case in the Option Builder grid, since a saved labor line always
        /// carries its own row id.
        /// </summary>
        public int Id { get; set; }
        public int? LaborRateId { get; set; }
        public string? LaborRateName { get; set; }
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Decimal hours, so partial hours such as 1.5 are kept exactly with no floating-point
        /// rounding.
        /// </summary>
        public decimal EstimatedHours { get; set; }
        public decimal EmployeeCostRate { get; set; }
        public decimal CustomerRate { get; set; }
        public decimal OverheadFactor { get; set; }
        /// <summary>
        /// EstimatedCost and CustomerTotal are carried as already-derived figures; this class never
        /// recomputes them from hours and rates.
        /// </summary>
        public decimal EstimatedCost { get; set; }
        public decimal CustomerTotal { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// A flat-priced charge line with no hours, where Price is what the customer pays and Cost is
    /// the internal cost.
    /// </summary>
    public class OptionChargeViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
    }

    /// <summary>
    /// Holds already-computed money figures for the Financials card; no value here derives from
    /// another inside this class.
    /// </summary>
    public class FinancialSummaryViewModel
    {
        public int JobId { get; set; }
        /// <summary>
        /// The page reads this to decide whether the financial figures render at all.
        /// </summary>
        public bool CanViewFinancials { get; set; }
        
        // Version-based calculations
        public decimal MaterialsTotal { get; set; }
        public decimal MaterialsCost { get; set; }
        public decimal LaborTotal { get; set; }
        public decimal LaborCost { get; set; }
        public decimal CustomChargesTotal { get; set; }
        public decimal Subtotal { get; set; }
        
        
        // Job-level discount
        public bool HasJobDiscount { get; set; }
        /// <summary>
        /// Both a percent and a configured amount can be held, so JobDiscountApplied is the only
        /// settled dollar figure for the discount.
        /// </summary>
        public decimal? JobDiscountPercent { get; set; }
        public decimal? JobDiscountAmountConfigured { get; set; }
        public string? JobDiscountNote { get; set; }
        public decimal JobDiscountApplied { get; set; }        // Calculated amount in dollars
        public bool HasLineDiscounts { get; set; }             // True if any line item has a discount
        
        // Tax calculations — one flag per taxable category.
        public bool TaxMaterials { get; set; }
        public bool TaxLabor { get; set; }
        public bool TaxCustomCharges { get; set; }

        /// <summary>
        /// Stored as a percentage and not a fraction, so divide by 100 before use: 13.0 on a 200.00
        /// taxable base gives 26.00.
        /// </summary>
        public decimal TaxRate { get; set; }               // e.g., 13.0 for 13%
        public decimal TaxAmount { get; set; }             // Calculated tax amount
        public decimal Total { get; set; }
        
        // Analytics for admin
        public decimal TotalCost { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Nothing here shows whether this is a fraction or a percentage, so check how it is filled
        /// before formatting it.
        /// </summary>
        public decimal ProfitMargin { get; set; }

        // Payment state
        public decimal AmountPaid { get; set; }
        /// <summary>
        /// Filled alongside AmountPaid and Total, and not derived from them here.
        /// </summary>
        public decimal AmountDue { get; set; }
        public bool ShowDetailedFinancials { get; set; }
        
        // Invoice data
        public bool HasInvoices { get; set; }
        public bool CanEditJobDiscount { get; set; }
        
        // Down payment (deposit taken before work starts)
        public decimal? DownPaymentAmount { get; set; }
        public DateTime? DownPaymentDate { get; set; }
        public string? DownPaymentMethod { get; set; }
        public string? DownPaymentNote { get; set; }
        /// <summary>
        /// A deposit amount can be recorded while this stays false, so check the flag before
        /// counting the deposit against the balance.
        /// </summary>
        public bool DownPaymentIsApplied { get; set; }
        public bool CanEditDownPayment { get; set; }
        // Cancellation treatment — whether the deposit stays credited on a cancelled
        // job or is offered back when the job is cancelled.
        public bool DownPaymentOnCancelledJob { get; set; }
        /// <summary>
        /// These two flags describe separate outcomes for a deposit on cancellation.
        /// </summary>
        public bool DownPaymentOfferedOnCancel { get; set; }
        // Whether the deposit can be cleared back to zero entirely.
        public bool CanClearDownPayment { get; set; }
    }
    
    /// <summary>
    /// One assignee row for the job header, with the schedule group used for color coding.
    /// </summary>
    public class JobAssigneeViewModel
    {
        /// <summary>
        /// The JobAssignment row's own id — the key that's unique per assignee,
        /// unlike the employee's user id.
        /// </summary>
        public int AssignmentId { get; set; }
        /// <summary>
        /// Two assignee rows can share the same UserId, so key on AssignmentId when editing or
        /// removing a row.
        /// </summary>
        public string UserId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int? ScheduleGroupId { get; set; }
        public string? ScheduleGroupName { get; set; }
        public string? ScheduleGroupColor { get; set; }
    }
    
    //
    // Main Job Details ViewModel - Composite of all partial view models
    //
    public class JobDetailsViewModel
    {
        // Header/Status Card data
        public JobHeaderViewModel Header { get; set; } = new();
        
        // Job Information Card data
        public JobInfoViewModel JobInfo { get; set; } = new();
        
        // Customer Information Card data
        public CustomerInfoViewModel CustomerInfo { get; set; } = new();
        
        // Financial summary (admin/authorized users only)
        public FinancialSummaryViewModel FinancialSummary { get; set; } = new();
        // Materials tab data
        public JobMaterialsViewModel Materials { get; set; } = new();
        
        // Labor tab data
        public JobLaborViewModel Labor { get; set; } = new();
        
        // Custom charges tab data
        public CustomChargesViewModel CustomCharges { get; set; } = new();
        
        // Timeline/Updates tab data
        public JobTimelineViewModel Timeline { get; set; } = new();
        
        // Transferred items for visibility across all tabs
        public TransferredItemsViewModel TransferredItems { get; set; } = new();
        
        // Related invoices tab data
        public RelatedInvoicesViewModel RelatedInvoices { get; set; } = new();
        /// <summary>
        /// Pre-job checklist.
        /// </summary>
        public PreInspectionViewModel PreInspection { get; set; } = new();

        /// <summary>
        /// Option Builder container data. HasMultipleOptions on the header tells whether
        /// the Option Builder card should render.
        /// </summary>
        public EstimateOptionsViewModel EstimateOptions { get; set; } = new();

        /// <summary>
        /// Automated text message thread, rendered on its own Texts tab.
        /// </summary>
        public JobTextsViewModel Texts { get; set; } = new();
    }

    //
    // Header View Model - Job title, status, action buttons
    //
    public class JobHeaderViewModel
    {
        /// <summary>
        /// Groups the job's status, scheduling and billing state with the flags that decide which
        /// header buttons render.
        /// </summary>
        public int JobId { get; set; }
        public string JobNumber { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// Use this for branching; use JobStatusDefinition for the status's name or tags.
        /// </summary>
        public JobStatus Status { get; set; }
        // The actual DB row behind Status (see JobStatusDefinition) — JobStatus above is
        // collapsed to fixed enum values just for internal branching, so it can't answer
        // "is this status named X / does it carry tag Y" for a department-specific status.
        public JobStatusDefinition? JobStatusDefinition { get; set; }
        public DateTime? ScheduledDate { get; set; }
        /// <summary>Estimated duration in minutes, or null if not yet booked on the calendar.</summary>
        public int? ScheduledDurationMinutes { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public bool HasInvoices { get; set; }
        public int? LatestInvoiceId { get; set; }
        
        // Button visibility flags
        public bool CanEdit { get; set; }
        public bool CanViewFinancials { get; set; }
        public bool HasPaidOrSentInvoices { get; set; }
        public bool HasFinalizedInvoices { get; set; }  // For cancel validation
        public bool CanCancel { get; set; }
        public bool HasAnyCharges { get; set; }
        public string? PaymentStatus { get; set; }
        
        // Transfer progress (for CanComplete validation)
        public int TotalItemsRequired { get; set; }
        public int TotalItemsDelivered { get; set; }
        public int TotalItemsInTransit { get; set; }
        /// <summary>
        /// This can go negative when over-delivered: 10 required, 8 delivered and 4 in transit
        /// gives -2.
        /// </summary>
        public int RemainingItemsToTransfer => TotalItemsRequired - TotalItemsDelivered - TotalItemsInTransit;
        /// <summary>
        /// Less-than-or-equal so the over-delivered negative case still counts as fully
        /// transferred.
        /// </summary>
        public bool AllItemsTransferred => RemainingItemsToTransfer <= 0;
        public bool HasItemsToTransfer => RemainingItemsToTransfer > 0;
        /// <summary>
        /// Counts in-transit items as outstanding, unlike AllItemsTransferred: 10 required, 6
        /// delivered and 4 in transit is transferred but not delivered.
        /// </summary>
        public bool AllItemsDelivered => TotalItemsRequired == 0 || TotalItemsDelivered >= TotalItemsRequired;

        // Labor items progress (labor items don't have transfers, they're completed directly)
        public int TotalLaborItems { get; set; }
        public int CompletedLaborItems { get; set; }
        /// <summary>
        /// A job with no labor lines counts as complete, and the equality check means a count above
        /// the total does not pass.
        /// </summary>
        public bool AllLaborCompleted => TotalLaborItems == 0 || CompletedLaborItems == TotalLaborItems;

        // Overall: every required item delivered
        public bool CanComplete => AllItemsDelivered;
        
        // Multi-option state
        public bool HasMultipleOptions { get; set; }
        public int OptionCount { get; set; }
        public int? SelectedOptionId { get; set; }
        public string? SelectedOptionName { get; set; }

        /// <summary>
        /// Whether option management (add/edit/select) should be available — editable
        /// job states only.
        /// </summary>
        public bool CanManageOptions =>
            Status == JobStatus.Draft || Status == JobStatus.Estimated || Status == JobStatus.InProgress;
        
        // Counter sales mode — materials/labor/custom charges render as plain line items
        // instead of a version-based estimate breakdown
        public bool CounterSalesMode { get; set; }
        public bool HasTransfers { get; set; }
        /// <summary>
        /// Whether this job has any transfers that still leave something to action —
        /// a job with only finished transfers doesn't count.
        /// </summary>
        public bool HasRealTransfers { get; set; }
        /// <summary>
        /// Whether any non-voided invoice for this job still carries a positive AmountDue.
        /// Drives the job-detail page's "Print Bill" button.
        /// </summary>
        public bool HasOutstandingInvoiceBalance { get; set; }
        /// <summary>Whether the job has any Completed transfers (marked complete between locations)</summary>
        public bool HasCompletedTransfers { get; set; }
        /// <summary>Whether the job has any items eligible for return (ActualSale/DeliveredToCustomerDirect/PendingReturnToLocation)</summary>
        public bool HasReturnableItems { get; set; }
        /// <summary>Whether the job has any service lines that can be refunded</summary>
        public bool HasRefundableServiceLines { get; set; }

        /// <summary>Grand total of all non-voided invoices for this job, all outbound and return.</summary>
        public decimal TotalInvoiced { get; set; }
        /// <summary>
        /// How much this job's quoted price (JobTotalPrice) exceeds what's been invoiced so far
        /// (TotalInvoiced, all non-voided invoices).
        /// </summary>
        public decimal UninvoicedAmount { get; set; }
        /// <summary>Whether a draft-status invoice exists — shows the Confirm Transfer modal.</summary>
        public bool HasDraftInvoice { get; set; }
        /// <summary>Expected new draft invoice subtotal if regenerated — used to pre-fill the Confirm Transfer modal.</summary>
        public decimal DraftInvoiceExpectedSubtotal { get; set; }
        /// <summary>
        /// Whether any non-voided outbound invoice still reflects a change that hasn't been
        /// entered as a transfer yet. Drives the "Record Transfer &amp; Generate Invoice" button
        /// on the Details page.
        /// </summary>
        public bool HasPendingTierAdjustments { get; set; }
        public int? DraftInvoiceId { get; set; }
        /// <summary>Subtotal of the draft invoice (pre-populate confirm modal with actual amount).</summary>
        public decimal DraftInvoiceSubtotal { get; set; }
        /// <summary>
        /// The job's total price — shown on the Details header so the office can see
        /// at a glance what the job is worth, separate from the Financials tab's cost breakdown.
        /// </summary>
        public decimal JobTotalPrice { get; set; }
        
        // Invoices are managed on the Invoices tab.

        // ---------------------------------------------------------------
        // Pre-job checklist — flags the header's "Add Checklist" button
        // needs: whether any checklist template exists at all, whether
        // this job already has one, and whether a checklist can still be
        // attached.
        // ---------------------------------------------------------------
        public bool HasChecklistTemplates { get; set; }
        public bool HasPreInspection { get; set; }
        public bool CanAttachChecklist { get; set; }
        public List<JobAssigneeViewModel> Assignees { get; set; } = new();
        public string? CustomerEmail { get; set; }
        public string? CustomerName { get; set; }
        // Next-step actions for this job's transfers.
        public List<TransferActionInfo> PendingTransferActions { get; set; } = new();
    }

    /// <summary>
    /// One pending next step for a transfer, with display text and CSS classes ready for the
    /// header's action button.
    /// </summary>
    public class TransferActionInfo
    {
        public int TransferId { get; set; }
        public string TransferLabel { get; set; } = string.Empty;
        public string NextAction { get; set; } = string.Empty;
        public string ButtonLabel { get; set; } = string.Empty;
        public string ButtonClass { get; set; } = string.Empty;
        public string IconClass { get; set; } = string.Empty;
    }

    //
    // Job Info View Model - Customer address, dates, notes
    //
    public class JobInfoViewModel
    {
        public string JobType { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public DateTime? ScheduledDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? CompletedDate { get; set; }

        // Customer Address
        public CustomerAddress? CustomerAddress { get; set; }
        public string? Notes { get; set; }
    }

    //
    // Labor View Model
    //
    public class JobLaborViewModel
    {
        public int JobId { get; set; }
        public List<LaborItem> LaborItems { get; set; } = new();
        public List<LaborRate> AvailableLaborRates { get; set; } = new();
        
        // Permissions
        public bool CanEditLabor { get; set; }
        
        // Calculated totals
        public decimal TotalEstimatedHours { get; set; }
        public decimal TotalActualHours { get; set; }
        public decimal TotalLaborCost { get; set; }
        /// <summary>
        /// Marked-up labor total.
        /// </summary>
        public decimal TotalLaborPrice { get; set; }
        
        // Show actual hours tracking (hours tracking module)
        public bool ShowActualHours { get; set; }
        
        // Counter sales mode — labor items render as plain line items instead of an
        // estimate-breakdown with editable multipliers
        public bool CounterSalesMode { get; set; } = true;

        /// <summary>
        /// Line ids that have already been billed onto a non-voided outbound invoice
        /// for this job, so they must not be billed again.
        /// </summary>
        public HashSet<int> BilledLineIds { get; set; } = new();
    }

    //
    // Materials View Model
    //
    public class JobMaterialsViewModel
    {
        public int JobId { get; set; }
        public List<JobItem> Materials { get; set; } = new();

        /// <summary>
        /// Line ids that have already been billed onto a non-voided outbound invoice
        /// for this job, so they must not be billed again.
        /// </summary>
        public HashSet<int> BilledLineIds { get; set; } = new();

        // Permissions
        public bool CanEditMaterials { get; set; }

        // Counter sales mode — materials render as plain line items instead of a
        // version-based estimate breakdown
        public bool CounterSalesMode { get; set; }

        // Calculated totals
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Static total; per-line display prefers ResolvedPriceMap when an entry exists for the
        /// line.
        /// </summary>
        public decimal TotalPrice { get; set; }

        // Per-line resolved effective unit prices (from latest invoice line or live pricing fallback).
        // Empty if no invoice lines map to the job's materials, in which case view falls back to static pricing.
        public Dictionary<int, decimal> ResolvedPriceMap { get; set; } = new();
        /// <summary>
        /// Per-line original-price comparison.
        /// Keyed by material.Id; value = (originalCost, originalPrice).
        /// </summary>
        public Dictionary<int, (decimal Cost, decimal Price)> OriginalPriceMap { get; set; } = new();
        /// <summary>
        /// Per-line pricing-status metadata (see Flex.Services.LinePricingStatus). Keyed by material.Id.
        /// </summary>
        public IReadOnlyDictionary<int, LinePricingStatus> PricingStatuses { get; set; } = new Dictionary<int, LinePricingStatus>();

        /// <summary>
        /// Invoice lines that have an outbound transfer pending price recalculation
        /// (credit or owed). Empty when no transfers.
        /// </summary>
        public HashSet<int> PendingTierCreditLineIds { get; set; } = new();
        /// <summary>
        /// Per-unique-item metadata (see UniqueItemInfo) — display name plus real vs.
        /// customized property/category comparison.
        /// Empty/absent when this job has no unique-item material lines.
        /// </summary>
        public Dictionary<int, UniqueItemInfo> UniqueItemInfoMap { get; set; } = new();

        /// <summary>
        /// Subset of this job's material line ids that have at least one pending transfer
        /// behind them. Drives whether the Materials tab's Edit/Remove controls still
        /// render for a line — a line with transfers in flight stays locked.
        /// </summary>
        public HashSet<int> JobItemIdsInActiveTransfers { get; set; } = new();

        /// <summary>
        /// Preferred InventoryLocation names per material line; a line may have several.
        /// </summary>
        public Dictionary<int, List<string>> PreferredLocationNamesMap { get; set; } = new();

        /// <summary>Per-line saved modifier selections keyed by JobItem.Id.</summary>
        public Dictionary<int, List<JobItemModifierSelection>> ModifierSelectionsMap { get; set; } = new();
    }

    /// <summary>
    /// Shared by the materials and transfer maps; the diff flags decide whether each tooltip shows.
    /// </summary>
    public class UniqueItemInfo
    {
        public string? DisplayName { get; set; }
        public bool HasPropertyDiffs { get; set; }
        public bool HasCategoryDiffs { get; set; }
        public string? PropertyDiffTooltip { get; set; }
        public string? CategoryDiffTooltip { get; set; }
    }

    // ────────────────────────────────────────────────────────────────
    //  Texts tab view model
    // ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Automated text message thread for a job — shown on its own dedicated tab.
    /// </summary>
    public class JobTextsViewModel
    {
        /// <summary>Whether the outbound text message module is active.</summary>
        public bool ModuleActive { get; set; }

        /// <summary>
        /// Oldest-to-newest — chronological for reading an actual conversation.
        /// </summary>
        public IReadOnlyList<OutboundTextMessage> Texts { get; set; } = Array.Empty<OutboundTextMessage>();
    }

    //
    // Timeline/Updates View Model
    //
    public class JobTimelineViewModel
    {
        public int JobId { get; set; }
        public List<JobUpdate> Updates { get; set; } = new();
        
        // Permissions
        public bool CanAddUpdate { get; set; }
    }

    //
    // Pre-Job Checklist View Model
    //
    public class PreInspectionViewModel
    {
        public int JobId { get; set; }
        public bool HasPreInspection { get; set; }
        public JobEstimatePreInspection? PreInspection { get; set; }
        public string? TemplateName { get; set; }
        public InspectionCompletionStatus Status { get; set; }
        public int TotalItems { get; set; }
        public int CompletedItems { get; set; }
        /// <summary>
        /// Integer division rounds down, so 2 of 3 gives 66; a zero total gives 0 and avoids
        /// dividing by zero.
        /// </summary>
        public int ProgressPercent => TotalItems <= 0 ? 0 : (CompletedItems * 100) / TotalItems;
        public bool IsEditable { get; set; }

        public bool CanManage { get; set; }
        public bool HasChecklistTemplates { get; set; }
        public List<ChecklistTemplateOption> AvailableTemplates { get; set; } = new();
    }

    /// <summary>
    /// A checklist template offered for attaching to a job.
    /// </summary>
    public class ChecklistTemplateOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Related Invoices tab — lists all non-voided invoices across all versions/options
    /// for this job, with Edit / Preview / Resend-Email actions per row.
    /// </summary>
    public class RelatedInvoicesViewModel
    {
        public int JobId { get; set; }
        public List<Flex.Models.Invoice> Invoices { get; set; } = new();

        public JobStatus JobStatus { get; set; }
        public bool CanManageInvoices { get; set; }
        /// <summary>Pre-fill value for the Ticket Balance Due input in Preview.</summary>
        public decimal? TicketBalanceDue { get; set; }

        // Totals across non-voided invoices
        public decimal TotalInvoiced { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal TotalStoreCreditApplied { get; set; }
        public decimal TotalOutstanding { get; set; }

        // Statement email resend
        public string? CustomerEmail { get; set; }
    }

    /// <summary>
    /// Transferred Items view model - displays items across all tabs with transfer status
    /// Used to show which items/labor/materials have been transferred from other locations
    /// </summary>
    public class TransferredItemsViewModel
    {
        public int JobId { get; set; }
        public List<LocationTransferLog> Transfers { get; set; } = new();
        public int TotalItemsTransferred { get; set; }
        
        // Permissions
        public bool CanManageTransfers { get; set; }
        
        /// <summary>
        /// Map of ItemTemplateId to UniqueItemInfo for transfer items that are unique items.
        /// Shows display name, real/customized indicator for adapted properties and categories.
        /// </summary>
        public Dictionary<int, UniqueItemInfo> TransferItemUniqueInfoMap { get; set; } = new();
    }
}
