using System.Runtime.CompilerServices;

namespace Flex.Services
{
    // ===== DTO MODELS FOR POST-CREATION FEATURES =====

    public sealed record ApiKeyPrincipalInfo(
        int Id,
        int OrganizationId,
        string Name,
        string Prefix,
        IReadOnlyList<string> Permissions,
        int? RateLimitPerMinute,
        string? CreatedByUserId = null
    );

    #region Barcode Management Models

    /// <summary>
    /// Result of checking a barcode against existing items. The exact and value flags are separate.
    /// The conflicting fields are null when nothing matches.
    /// </summary>
    public class ItemBarcodeConflictInfo
    {
        public bool HasExactMatch { get; set; }
        public bool HasValueMatch { get; set; }
        public string? ConflictingItemName { get; set; }
        public string? ConflictingBarcodeType { get; set; }
        public int? ConflictingItemId { get; set; }
    }

    #endregion

    #region Customer Import Models

    /// <summary>
    /// One import row and the existing customers it may duplicate. An empty Matches list means the
    /// row found no duplicate.
    /// </summary>
    public class CustomerDuplicateMatch
    {
        public int RowIndex { get; set; }
        public CustomerImportRow ImportRow { get; set; } = null!;
        public List<DuplicateCandidate> Matches { get; set; } = new();
    }

    /// <summary>
    /// A possible duplicate existing customer, with a match strength of "exact" or "strong" and a
    /// readable reason.
    /// </summary>
    public class DuplicateCandidate
    {
        public int ExistingCustomerId { get; set; }
        public string ExistingName { get; set; } = string.Empty;
        public string? ExistingCompanyName { get; set; }
        public string? ExistingEmail { get; set; }
        public string? ExistingPhone { get; set; }
        public string? ExistingMobilePhone { get; set; }
        public string? ExistingAddress { get; set; }
        public string? ExistingCity { get; set; }
        public string? ExistingState { get; set; }
        /// <summary>
        /// Defaults to "strong". Callers set "exact" explicitly.
        /// </summary>
        public string MatchType { get; set; } = "strong"; // "exact" or "strong"
        public string MatchReason { get; set; } = string.Empty;
    }

    #endregion

    #region Return Modal Models

    /// <summary>
    /// Everything a return dialog needs for one project or sale: returnable transfers, grouped
    /// items, service lines, undelivered lines and possible return locations.
    /// </summary>
    public class ReturnModalData
    {
        public string EntityType { get; set; } = string.Empty;
        public int EntityId { get; set; }
        public List<ReturnableTransfer> Transfers { get; set; } = new();
        public List<ReturnableItemGroup> AggregatedItems { get; set; } = new();
        public List<RefundableServiceLine> ServiceLines { get; set; } = new();
        public List<ReturnableUndeliveredLine> UndeliveredLines { get; set; } = new();
        public List<ReturnLocationOption> ReturnLocations { get; set; } = new();
        /// <summary>True when at least one source location has been soft-deleted.</summary>
        public bool HasDeletedSourceLocations { get; set; }
    }

    /// <summary>
    /// One transfer whose items can be returned. SourceLocationId is null when the source location
    /// was soft-deleted, and in that case an override location is needed.
    /// </summary>
    public class ReturnableTransfer
    {
        public int TransferId { get; set; }
        public string? SourceLocationName { get; set; }
        public string? DestinationLocationName { get; set; }
        /// <summary>Null for deleted locations.</summary>
        public int? SourceLocationId { get; set; }
        /// <summary>True when source location has been soft-deleted.</summary>
        public bool SourceLocationDeleted { get; set; }
        public DateTime TransferDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        /// <summary>
        /// Counts across the whole transfer, which need not equal Items.Count.
        /// </summary>
        public int TotalItemCount { get; set; }
        public List<ReturnableItem> Items { get; set; } = new();
        public List<ReturnableUntrackedLine> UntrackedLines { get; set; } = new();
    }

    /// <summary>
    /// Untracked (Sell Package flow) transfer line that can be returned to the
    /// origin without the item ever travelling. The customer's money is the
    /// whole purpose of the customer-return flow; no physical Item exists so
    /// we refund by template, not by item.
    /// </summary>
    public class ReturnableUntrackedLine
    {
        public int TransferItemId { get; set; }
        public int TransferId { get; set; }
        public int? TemplateId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        /// <summary>
        /// The upper bound on the quantity that can be returned from this line.
        /// </summary>
        public int AvailableQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
    }

    /// <summary>
    /// A ReservedJobItem that is not yet physically Delivered (equivalently,
    /// still physically at the job's OutLocation: explicitly Available at
    /// assignment, Out at dispatch, or Reserved once the refill flow cancelled
    /// its transfer and anchored the bin for a second-leg dispatch). Already
    /// paid for (ChargeCustomer = true), so returning it generates a refund;
    /// the item unreserves instead of traveling back to a transfer-bin.
    /// </summary>
    public class ReturnableUndeliveredLine
    {
        public int JobItemId { get; set; }
        public int? TemplateId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public int AvailableQuantity { get; set; }
        /// <summary>
        /// Reserved units are counted separately from available units for the same job item.
        /// </summary>
        public int ReservedQuantity { get; set; }
        /// <summary>
        /// The collection's full expected size — the DecorationJob's
        /// EstimatedSuppliedPackageQuantity for a co-pack job, otherwise
        /// just AvailableQuantity (every available unit here is available
        /// only BECAUSE the whole batch hasn't completed yet). Carried for
        /// refund math, exactly like EffectivePrice — refund historically
        /// sourced unit prices from whatever the live-computed request
        /// (Items/UntrackedLines/UndeliveredLines) carried, never from a
        /// stored Invoice row.
        /// </summary>
        public int ExpectedQuantity { get; set; }
        /// <summary>
        /// The refund per unit is UnitPrice less DiscountPercent. For example, 20.00 at 10 gives
        /// 18.00, assuming DiscountPercent is a 0–100 percentage.
        /// </summary>
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
    }

    /// <summary>
    /// A single tracked item on a specific transfer line.
    /// </summary>
    public class ReturnableItem
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int TransferItemId { get; set; }
        public int TransferId { get; set; }
        public int? TemplateId { get; set; } // For untracked items
        public bool IsUnique { get; set; }
        /// <summary>
        /// Free-form text. Consumers must cope with either JSON or plain text.
        /// </summary>
        public string? UniqueProperties { get; set; } // JSON or display string
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? ItemSerialNumber { get; set; }
        public string? TransferItemLogMatchId { get; set; }
        public string? UniqueValue { get; set; }
    }

    /// <summary>
    /// Return rows grouped by template, or a single unique item. Tracked, untracked and undelivered
    /// quantities are kept separate.
    /// </summary>
    public class ReturnableItemGroup
    {
        public int? TemplateId { get; set; } // Null for unique items
        public string ItemName { get; set; } = string.Empty;
        public List<int> ItemIds { get; set; } = new(); // All item IDs in this group
        public List<ItemTransferMapping> TransferMappings { get; set; } = new(); // Maps each item to its transfer
        /// <summary>Untracked lines for the same template; separate transfer items,
        /// same customer money. Returning them decrements TrackedQuantity.</summary>
        public List<ReturnableUntrackedLine> UntrackedMappings { get; set; } = new();
        /// <summary>Undelivered-but-already-paid-for job items (online orders,
        /// JobItem.ChargeCustomer == true). Always its own row (never mixed
        /// into a tracked template group) — there is no transfer to return
        /// it to, so confirm drops it at the job's OutLocation and just
        /// refunds the money instead of generating a ReturnRequest.</summary>
        public List<ReturnableUndeliveredLine> UndeliveredMappings { get; set; } = new();
        /// <summary>
        /// Caps the requested quantity on untracked rows.
        /// </summary>
        public int MaxReturnQuantity { get; set; } // For untracked items
        public bool IsUnique { get; set; }
        public string? UniqueProperties { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        /// <summary>
        /// Carried precomputed, so the client and the refund use the same figure.
        /// </summary>
        public decimal EffectivePrice { get; set; }
        public int UntrackedQuantity { get; set; }
        /// <summary>Derives from UndeliveredMappings — always its own
        /// ReturnableItemGroup row, never mixed into a tracked template
        /// group. Tracked tooltip/confirm code branches on this for the
        /// "(undelivered)" label and on NEITHER flag for plain tracked
        /// rows (both false).</summary>
        public bool IsUndelivered { get; set; }
        public int UndeliveredQuantity { get; set; }
        public List<string> SerialNumbers { get; set; } = new();
        public string? TransferItemLogMatchId { get; set; }
        public string? UniqueValue { get; set; }
    }

    /// <summary>
    /// A completed service line that can be returned/refunded. No physical
    /// item moves: we only take back the money and log the event.
    /// Covers Design, RepackSetup, ItemDelivery, StorageUntil kinds.
    /// </summary>
    public class ServiceRefundEntry
    {
        /// <summary>JobItem.Id or StorageFee.Id, depending on Type.</summary>
        public int Id { get; set; }
        /// <summary>"joblineitem" or "storagefee".</summary>
        public string Type { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ties one item in a group to its transfer line. The deleted flag decides whether an override
    /// location is required.
    /// </summary>
    public class ItemTransferMapping
    {
        public int ItemId { get; set; }
        public int TransferItemId { get; set; }
        public int TransferId { get; set; }
        /// <summary>Null for deleted locations.</summary>
        public int? SourceLocationId { get; set; }
        /// <summary>True when source location has been soft-deleted.</summary>
        public bool SourceLocationDeleted { get; set; }
    }

    /// <summary>
    /// A location offered as a return destination. Path is for display only.
    /// </summary>
    public class ReturnLocationOption
    {
        public int LocationId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Path { get; set; }
    }

    /// <summary>
    /// A confirmed return. The lists may be empty, and service lines are ignored for Project
    /// returns.
    /// </summary>
    public class ReturnItemsRequest
    {
        public string EntityType { get; set; } = string.Empty; // "Project" or "Sale"
        public int EntityId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// When set, tracked items in the request are created at this origin instead of
        /// their source transfer origin (override for deleted/unavailable source locations).
        /// </summary>
        public int? OverrideLocationId { get; set; }
        public List<ReturnItemEntry> Items { get; set; } = new();
        public List<UntrackedReturnEntry> UntrackedLines { get; set; } = new();
        public List<UndeliveredReturnEntry> UndeliveredLines { get; set; } = new();
        /// <summary>
        /// Service lines to refund (money only, no physical transfer).
        /// Ignored for task (Project) returns.
        /// </summary>
        public List<ServiceRefundEntry> ServiceLines { get; set; } = new();
    }

    /// <summary>
    /// Asks to return a quantity of an undelivered job item. ExpectedQuantity is the value seen
    /// when the dialog opened.
    /// </summary>
    public class UndeliveredReturnEntry
    {
        public int JobItemId { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// Client-echoed snapshot of the group's expected quantity at modal
        /// load time.
        /// </summary>
        public int ExpectedQuantity { get; set; }
    }

    public class ReturnItemEntry
    {
        public int ItemId { get; set; }
        /// <summary>
        /// Defaults to 1, which fits a tracked item being a single unit.
        /// </summary>
        public int Quantity { get; set; } = 1;
    }

    public class UntrackedReturnEntry
    {
        public int TransferItemId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Returns a whole transfer at once. The override is used only when the source location is
    /// gone.
    /// </summary>
    public class QuickReturnTransferRequest
    {
        public int TransferId { get; set; }
        public string Reason { get; set; } = string.Empty;
        /// <summary>Override origin when the transfer's source location was deleted.</summary>
        public int? OverrideLocationId { get; set; }
    }

    /// <summary>
    /// Outcome of a return: counts, money and a message. Skipped service lines are listed instead
    /// of failing the whole return.
    /// </summary>
    public class ReturnResult
    {
        public bool Success { get; set; }
        public int ItemsReturned { get; set; }
        public int TransfersCancelled { get; set; }
        public decimal TotalAmountPaid { get; set; }
        /// <summary>
        /// Part of TotalAmountPaid above what was owed. Its use is not shown here.
        /// </summary>
        public decimal OverpaymentAmount { get; set; }
        public int? CustomerId { get; set; }
        public decimal StoreCreditIssued { get; set; } // Credit created in Payment (or direct refund if no customer)

        // Service-line refunds (design/repack/delivery/storage)
        public int ServiceLinesRefunded { get; set; }
        public List<string> SkippedServiceLines { get; set; } = new();

        // Undelivered job items returned/unreserved rather than paid out (task returns etc.)
        public int UndeliveredReturned { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    #endregion

    /// <summary>
    /// A module paired with its activation row for the organization. Activation is null when the
    /// module was never activated, which is why IsActive is carried separately.
    /// </summary>
    public sealed record ModuleStatusView(
        Flex.Modules.FlexModule Module,
        Flex.Models.OrganizationModule? Activation,
        bool IsActive,
        bool IsRecommended
    );
}
