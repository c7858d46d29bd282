using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// There are no explicit values, so numbers follow declaration order: Demote is 0 and Deactivate is
/// 1. Inserting a member renumbers those after it.
/// </summary>
public enum AdminRemovalAction
{
    Demote,
    Deactivate,
}

/// <summary>
/// Why a remaining-admin gate refused a request to drop the last admin; None means not refused.
/// </summary>
public enum AdminRemovalRefusal
{
    /// <summary>
    /// None is 0, so a default-initialised refusal reads as not refused.
    /// </summary>
    None,
    Forbidden,
    Conflict
}

public enum AdminRemovalStatus
{
    /// <summary>
    /// Numbers run from 0 in declaration order, so Pending is the default.
    /// </summary>
    Pending,
    Approved,
    Contested,
    Cancelled,
    Applied,
}

public enum AdminRemovalVerb
{
    Approve,
    Contest,
    Cancel,
    Apply,
}

public static class ApiKeyAuthFailures
{
    /// <summary>
    /// These are plain snake-case text codes. Ordinary string equality on them is case-sensitive.
    /// </summary>
    public const string KeyExpired = "key_expired";
    public const string IpNotAllowed = "ip_not_allowed";
}

/// <summary>
/// Claim types minted onto the per-request <see cref="System.Security.Claims.ClaimsPrincipal"/> the API-key
/// handler builds, and the authentication-type identifier that names that principal.
/// </summary>
public static class ApiKeyClaims
{
    /// <summary>
    /// The API-key principal carries "ApiKey" as its authentication type, which marks it apart from
    /// other sign-ins.
    /// </summary>
    public const string AuthenticationType = "ApiKey";
    public const string OrganizationId = "OrganizationId";
    public const string ApiKeyId = "ApiKeyId";
    public const string ApiKeyPrefix = "ApiKeyPrefix";
    public const string Permission = "Permission";
    /// <summary>
    /// The claim type text is "ApiKeyRateLimitPerMinute", not the member name, so readers must use
    /// this constant.
    /// </summary>
    public const string RateLimitPerMinute = "ApiKeyRateLimitPerMinute";
}

public enum ApprovalStatus
{
    /// <summary>
    /// Pending is 0, so it is the default value.
    /// </summary>
    Pending = 0,
    Approved = 1,
    Rejected = 2
}

public enum AutomationActionType
{
    SendNotificationEmail = 0,
    CreateInvoiceFromJob = 1,
    DraftPurchaseOrderForLowStock = 2,
    AssignJob = 3,
    MarkInvoiceSent = 4,
    SetJobStatus = 5,
    QueueOnMyWayText = 6,
    AddLaborChargeToJob = 7
}

public enum AutomationRunStatus
{
    Pending = 0,
    Succeeded = 1,
    Failed = 2,
    Skipped = 3
}

public enum BusinessOperationMode
{
    ServiceProvider = 0,
    Distributor = 1,
    Hybrid = 2
}

public enum ChangeType
{
    Created,
    Updated,
    Deleted,
    LocationChanged,
    ParentChanged,
    PropertyChanged,
    StatusChanged = 6
}

public enum CustomerStatus
{
    /// <summary>
    /// None is 0 and is the default. Display names are the labels shown to users; code compares the
    /// members.
    /// </summary>
    [Display(Name = "None")] None = 0,
    [Display(Name = "Preferred")] Preferred = 1,
    [Display(Name = "Difficult")] Difficult = 2,
    [Display(Name = "Alert")] Alert = 3,
    [Display(Name = "Banned")] Banned = 4
}

public enum CustomerType
{
    /// <summary>
    /// Installer is labelled "Installer/Contractor", so the label and the member name differ.
    /// </summary>
    [Display(Name = "End Customer")] EndCustomer = 0,
    [Display(Name = "Installer/Contractor")] Installer = 1,
    [Display(Name = "Distributor")] Distributor = 2,
    [Display(Name = "Commercial")] Commercial = 3
}

public enum ExportDestinationKind
{
    Sftp = 0,
    S3 = 1,
    EmailLink = 2
}

public enum ExportScheduleFrequency
{
    Daily = 0,
    Weekly = 1
}

public enum HeaderMappingType
{
    Property = 0, // Map to inventory property
    Category = 1, // Map to category name
    Barcode = 2, // Use as product barcode
    Skip = 3 // Ignore this column
}

/// <summary>
/// Reads an organization's two-factor-required switch.
/// </summary>
public interface IOrgTwoFactorPolicy
{
    /// <summary>
    /// Whether the organization requires two-factor for its admin-tier logins.
    /// </summary>
    System.Threading.Tasks.Task<bool> IsRequiredAsync(int organizationId, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Whether a specific sign-in must be blocked from issuing tokens because it still owes an enrollment.
    /// </summary>
    System.Threading.Tasks.Task<bool> MustEnrollAsync(ApplicationUser user, Microsoft.AspNetCore.Identity.UserManager<ApplicationUser> userManager, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Drops the cached answer for an organization, so a new setting does not wait out the cache.
    /// </summary>
    void Evict(int organizationId);
}

// ISyncable interface for tracking offline-capable models
public interface ISyncable
{
    /// <summary>
    /// A SyncId of Guid.Empty is never transferred: the attachment client answers NotFound on
    /// download and Rejected on upload.
    /// </summary>
    Guid SyncId { get; set; }
    DateTime? LastSyncedUtc { get; set; }
    int SyncVersion { get; set; }
    bool IsPendingSync { get; set; }
}

public enum ImportStatus
{
    Pending = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3,
    PartiallyCompleted = 4,
    Cancelled = 5
}

public enum InspectionCompletionStatus
{
    [Display(Name = "Not Started")] NotStarted = 0,
    [Display(Name = "In Progress")] InProgress = 1,
    [Display(Name = "Completed")] Completed = 2
}

public enum InspectionSnapshotType
{
    [Display(Name = "Sent to Customer")] SentToCustomer = 0,
    [Display(Name = "Pre-Edit")] PreEdit = 1,
    [Display(Name = "Job Started")] JobStarted = 2,
    [Display(Name = "Manual Save")] ManualSave = 3
}

public enum InspectionStatusFieldType
{
    [Display(Name = "Checkbox Only")] CheckboxOnly = 0,
    [Display(Name = "Pass/Fail")] PassFail = 1,
    [Display(Name = "Pass/Needs Attention/Fail")] PassNeedsAttentionFail = 2,
    [Display(Name = "Pass/Needs Attention/Fail/N/A")] PassNeedsAttentionFailNA = 3,
    [Display(Name = "Custom")] Custom = 4,
    [Display(Name = "Yes/No")] YesNo = 5
}

public enum InvoiceLedgerKind
{
    /// <summary>
    /// Unclassified is 0, so an entry whose kind was never set reads as Unclassified.
    /// </summary>
    Unclassified = 0,
    Opening = 1,
    Payment = 2,
    SquarePayment = 3,
    CreditApplied = 4,
    CreditReleased = 5,
    CreditIssued = 6,
    CreditReduced = 7,
    RefundToCredit = 8,
    TransferIn = 9,
    ConsolidatedSettlement = 10,
    InvoiceDeleted = 11,
    DevicePush = 12,
    Adjustment = 13,
}

public enum InvoiceLedgerSource
{
    Web = 0,
    Device = 1,
    Backfill = 2,
    Operator = 3,
}

public enum InvoiceLineItemType
{
    [Display(Name = "Material")] Material = 0,
    [Display(Name = "Labor")] Labor = 1,
    [Display(Name = "Service")] Service = 2,
    [Display(Name = "Other")] Other = 3,
    [Display(Name = "Batch Header")] BatchHeader = 4
}

public enum InvoiceNoteType
{
    [Display(Name = "General Note")] General = 0,
    [Display(Name = "Payment Note")] Payment = 1,
    [Display(Name = "Internal Note")] Internal = 2,
    [Display(Name = "Customer Communication")] CustomerCommunication = 3,
    [Display(Name = "Billing Adjustment")] BillingAdjustment = 4
}

public enum InvoiceStatus
{
    [Display(Name = "Draft")] Draft = 0,                 // Created but not sent to customer
    [Display(Name = "Sent")] Sent = 1,                  // Sent to customer, awaiting payment
    [Display(Name = "Viewed")] Viewed = 2,              // Customer has viewed the links
    [Display(Name = "Partially Paid")] PartiallyPaid = 3,    // Some payments received
    [Display(Name = "Paid")] Paid = 4,                 // Fully paid
    [Display(Name = "Overdue")] Overdue = 5,             // Past due date and not paid
    [Display(Name = "Cancelled")] Cancelled = 6,           // Cancelled/voided
    [Display(Name = "Outstanding")] Outstanding = 7,       // Unpaid invoice created from credit note refund shortfall
    [Display(Name = "Consolidated")] Consolidated = 8        // Voided because balance was consolidated into another invoice
}

public enum ItemReceivingStatus
{
    Pending = 0,
    Shipped = 1,
    Delivered = 2,
    Received = 3,
    Cancelled = 4
}

public enum JobCreationOrigin
{
    [Display(Name = "Estimate")] Estimate = 0,
    [Display(Name = "Job")] Job = 1
}

public enum JobItemStatus
{
    [Display(Name = "Planned")] Planned = 0,
    [Display(Name = "Reserved")] Reserved = 1,
    /// <summary>
    /// Used is labelled "Delivered". Code tests the member, while screens show the label.
    /// </summary>
    [Display(Name = "Delivered")] Used = 2,
    [Display(Name = "Returned")] Returned = 3,
    [Display(Name = "Cancelled")] Cancelled = 4,
    [Display(Name = "Active")] Active = 5
}

public static class JobPaymentStatus
{
    /// <summary>
    /// This class and PaymentStatus both use "Partial", "Paid" and "Refunded" as text, so a bare
    /// string does not say which set it came from.
    /// </summary>
    public const string Unpaid = "Unpaid";
    public const string Partial = "Partial";
    public const string Paid = "Paid";
    public const string Overpaid = "Overpaid";
    public const string Refunded = "Refunded";
}

public enum JobStatus
{
    [Display(Name = "Draft")] Draft = 0,
    /// <summary>
    /// Numbers do not follow declaration order: InspectionInProgress is 9 and
    /// AwaitingOptionSelection is 10. Sorting by value therefore does not follow the listed flow.
    /// </summary>
    [Display(Name = "Inspection In Progress")] InspectionInProgress = 9,
    [Display(Name = "Estimated")] Estimated = 1,
    [Display(Name = "Awaiting Option Selection")] AwaitingOptionSelection = 10,
    [Display(Name = "Scheduled")] Scheduled = 2,
    [Display(Name = "In Progress")] InProgress = 3,
    [Display(Name = "Completed")] Completed = 4,
    [Display(Name = "Invoiced")] Invoiced = 5,
    [Display(Name = "Paid")] Paid = 6,
    [Display(Name = "Cancelled")] Cancelled = 7,
    [Display(Name = "Outstanding")] Outstanding = 8, // Active job with missing resources
    [Display(Name = "Queued")] Queued = 11,
    [Display(Name = "Waiting For Approval")] WaitingForApproval = 12
}

public enum JobUpdateType
{
    [Display(Name = "General Note")] GeneralNote = 0,
    [Display(Name = "Progress Update")] ProgressUpdate = 1,
    [Display(Name = "Issue/Problem")] Issue = 2,
    [Display(Name = "Customer Request")] CustomerRequest = 3,
    [Display(Name = "Change Order")] ChangeOrder = 4,
    [Display(Name = "Delay Notification")] Delay = 5,
    [Display(Name = "Material Note")] MaterialNote = 6,
    [Display(Name = "Completion Note")] CompletionNote = 7,
    [Display(Name = "Status Change")] StatusChange = 8,
    [Display(Name = "Schedule Change")] ScheduleChange = 9,
    [Display(Name = "Payment")] Payment = 10,
    [Display(Name = "Return")] Return = 11,
    [Display(Name = "Photo")] Photo = 12,
    [Display(Name = "Signature")] Signature = 13,
    [Display(Name = "Text message")] TextMessage = 14
}

public enum LaborItemStatus
{
    [Display(Name = "Planned")] Planned = 0,
    [Display(Name = "Scheduled")] Scheduled = 1,
    [Display(Name = "In Progress")] InProgress = 2,
    [Display(Name = "Completed")] Completed = 3,
    [Display(Name = "Cancelled")] Cancelled = 4
}

public enum LaborRateType
{
    [Display(Name = "Standard Service")] Standard = 0,
    [Display(Name = "Emergency Service")] Emergency = 1,
    [Display(Name = "Weekend/Holiday")] Weekend = 2,
    [Display(Name = "After Hours")] AfterHours = 3,
    [Display(Name = "Skill Level Based")] SkillLevel = 4,
    [Display(Name = "Custom")] Custom = 5,
    [Display(Name = "Flat Rate")] Flat = 6,
    [Display(Name = "Per Item")] PerItem = 7
}

public enum LeadMessageChannel
{
    PhoneCall = 0,
    Message = 1,
    Email = 2,
    Sms = 3,
    WhatsApp = 4,
    Booking = 5,
    /// <summary>
    /// Other is 9, which leaves 6 to 8 free. LeadMessageParticipant and LeadType also put their
    /// catch-all at 9.
    /// </summary>
    Other = 9,
    System = 10
}

public enum LeadMessageParticipant
{
    Consumer = 0,
    Business = 1,
    Unknown = 9
}

public static class LeadSources
{
    /// <summary>
    /// Source keys are lowercase and hyphenated, as in "google-lsa".
    /// </summary>
    public const string Manual = "manual";
    public const string GoogleLsa = "google-lsa";
}

public enum LeadStatus
{
    [Display(Name = "New")] New = 0,
    [Display(Name = "Contacted")] Contacted = 1,
    [Display(Name = "Converted")] Converted = 2,
    [Display(Name = "Lost")] Lost = 3,
    [Display(Name = "Spam")] Spam = 4,
    [Display(Name = "No response")] NoResponse = 5
}

public enum LeadType
{
    [Display(Name = "Phone call")] PhoneCall = 0,
    [Display(Name = "Message")] Message = 1,
    [Display(Name = "Booking")] Booking = 2,
    [Display(Name = "Coupon")] Coupon = 3,
    [Display(Name = "Walk-in")] WalkIn = 4,
    [Display(Name = "Other")] Other = 9,
    [Display(Name = "Dispute")] Dispute = 10
}

public enum LeadWriteBackStatus
{
    /// <summary>
    /// Queued and Sending share the label "Sending", so the two do not look different on screen.
    /// </summary>
    [Display(Name = "Sending")] Queued = 0,
    [Display(Name = "Sent")] Sent = 1,
    [Display(Name = "Sending")] Sending = 2,
    [Display(Name = "Failed")] Failed = 3
}

public enum LocationStatus
{
    Active = 0,
    Inactive = 1,
    Maintenance = 2,
    Temporary = 3
}

public enum ModifierPriceType
{
    Fixed = 0,
    PercentOfBase = 1
}

public enum ModifierSelectionMode
{
    ChooseOne = 0,
    ChooseOneOptional = 1,
    ChooseManyWithQuantity = 2
}

public enum ModuleActivationStatus
{
    /// <summary>
    /// Active is 0, so an unset status reads as Active.
    /// </summary>
    Active = 0,
    Inactive = 1,
    PendingPayment = 2,
    PastDue = 3
}

public enum NotificationType
{
    General = 0,
    TransferInProgress = 1,
    JobInProgress = 2,
    PaymentDue = 3,
    PaymentOverdue = 4,
    LowStock = 5,
    TransferApprovalNeeded = 6,
    JobScheduled = 7,
    SystemAlert = 8,
    ShipmentDeliveryToday = 9
}

public enum OrganizationBillingStatus
{
    /// <summary>
    /// Trial is 0 and is the default status.
    /// </summary>
    Trial = 0,
    Active = 1,
    PastDue = 2,
    Suspended = 3,
    Comped = 4
}

public enum OutboundTextKind
{
    /// <summary>
    /// There is only one kind, and its 0 is also the default value.
    /// </summary>
    OnMyWay = 0
}

public enum OutboundTextStatus
{
    Queued = 0,
    Sent = 1,
    Delivered = 2,
    Failed = 3
}

public enum PaymentFeeStatus
{
    NotApplicable = 0,
    Pending = 1,
    Known = 2,
    Revised = 3
}

public enum PaymentProcessor
{
    None = 0,
    Square = 1,
    Stripe = 2,
    Other = 3
}

public static class PaymentStatus
{
    public const string Pending = "Pending";
    public const string Partial = "Partial";
    public const string Paid = "Paid";
    public const string Overdue = "Overdue";
    public const string Refunded = "Refunded";
    public const string Invoiced = "Invoiced";
    public const string Cancelled = "Cancelled";
}

public enum PaymentTerms
{
    /// <summary>
    /// Values are positions, not days: Net30 is 2 and Net60 is 4.
    /// </summary>
    [Display(Name = "Due on Receipt")] DueOnReceipt = 0,
    [Display(Name = "Net 15")] Net15 = 1,
    [Display(Name = "Net 30")] Net30 = 2,
    [Display(Name = "Net 45")] Net45 = 3,
    [Display(Name = "Net 60")] Net60 = 4,
    [Display(Name = "COD")] COD = 5,
    [Display(Name = "Prepaid")] Prepaid = 6
}

public enum PriceTier
{
    [Display(Name = "Standard")] Standard = 0, // Standard pricing
    [Display(Name = "Silver")] Silver = 1, // Silver tier pricing
    [Display(Name = "Gold")] Gold = 2, // Gold tier pricing
    [Display(Name = "Platinum")] Platinum = 3, // Platinum tier pricing
    [Display(Name = "Custom")] Custom = 4 // Custom pricing (individual settings)
}

public enum PropertyDataType
{
    /// <summary>
    /// Values run 0 to 5 in declaration order, so inserting a type renumbers the later ones.
    /// </summary>
    Text,
    Number,
    Date,
    Boolean,
    Dropdown,
    MultiSelect,
    Category = 6,
    ObjectGroup = 7,
    MultiObjectGroup = 8
}

/// <summary>
/// Self is 0, so it is the default direction.
/// </summary>
public enum PropertyReferenceDirection
{
    /// <summary>
    /// Select from this property's own ItemProperty values.
    /// </summary>
    Self,

    /// <summary>
    /// Select from matching values on the item's parent.
    /// </summary>
    Parent,

    /// <summary>
    /// Select from matching values on the item's children.
    /// </summary>
    Child
}

public enum PurchaseOrderStatus
{
    /// <summary>
    /// Values are not a progress scale: PartialShipped (3) comes after Shipped (2).
    /// </summary>
    Draft = 0,
    Ordered = 1,
    Shipped = 2,
    PartialShipped = 3,
    Delivered = 4,
    PartialReceived = 5,
    Received = 6,
    Cancelled = 7
}

public enum ReceivingStatus
{
    InProgress = 0,
    Completed = 1,
    Cancelled = 2,
    PartiallyCompleted = 3
}

public static class SalesOrderStatus
{
    public const string Pending = "Pending";
    public const string Picking = "Picking";
    public const string Packed = "Packed";
    public const string Shipped = "Shipped";
    public const string Delivered = "Delivered";
    public const string Complete = "Complete";
    public const string Cancelled = "Cancelled";
}

public static class SalesOrderTransferType
{
    public const string Shipment = "Shipment";
    public const string Return = "Return";
    public const string Replacement = "Replacement";
}

public enum SalesOrderUpdateType
{
    [Display(Name = "General Note")] GeneralNote = 0,
    [Display(Name = "Status Change")] StatusChange = 1,
    [Display(Name = "Payment Update")] PaymentUpdate = 2,
    [Display(Name = "Fulfillment Update")] FulfillmentUpdate = 3,
    [Display(Name = "Shipment Update")] ShipmentUpdate = 4,
    [Display(Name = "Return")] Return = 5,
    [Display(Name = "Cancellation")] Cancellation = 6
}

public enum SftpAuthMethod
{
    Password = 0,
    PrivateKey = 1,
}

public enum ShipmentStatus
{
    Ordered = 0,
    Pending = 1,
    Shipped = 2,
    InTransit = 3,
    OutForDelivery = 4,
    Delivered = 5,
    Cancelled = 6,
    Returned = 7,
    Processing = 8
}

public enum ShippingCostAllocationMethod
{
    ByItemCost = 0, // Allocate based on percentage of total item cost
    ByItemCount = 1, // Allocate equally across all items
    ByWeight = 2, // Allocate based on item weight
    BySize = 3, // Allocate based on item dimensions
    Manual = 4 // Entered by hand per line
}

public static class SimilarityTypes
{
    public const string Substitute = "Substitute"; // Can be used interchangeably
    public const string Upgrade = "Upgrade"; // Higher-tier alternative
    public const string Downgrade = "Downgrade"; // Lower-tier alternative
    public const string Alternative = "Alternative"; // General alternative
    public const string Compatible = "Compatible"; // Compatible but not direct substitute
}

public enum SquareEnvironment
{
    /// <summary>
    /// Sandbox is 0, so an unset environment is Sandbox.
    /// </summary>
    Sandbox = 0,
    Production = 1
}

public enum StockAlertStatus
{
    Active = 0,
    Acknowledged = 1,
    Resolved = 2,
    Dismissed = 3
}

public enum TransactionStatus
{
    Pending = 0,
    Completed = 1,
    Failed = 2,
    Refunded = 3,
    PartiallyRefunded = 4,
    Cancelled = 5
}

public enum TransactionType
{
    FullPayment = 0,
    Deposit = 1, // For mobile billing - deposit upfront
    BalancePayment = 2, // For mobile billing - remaining balance
    PartialPayment = 3, // Customer-chosen amount
    Refund = 4,
    Manual = 5 // Recorded from a Square webhook for a payment made outside Flex's own checkout
}

public enum TransferItemStatus
{
    /// <summary>
    /// Numbering is implicit, so Pending is 0 and is the default.
    /// </summary>
    Pending,
    InTransit,
    Delivered,
    Failed,
    Returned
}

public enum TransferStatus
{
    Draft = 0,
    Pending = 1,
    InTransit = 2,
    AtWaypoint = 3,
    InTransitToWaypoint = 4,
    InTransitToDestination = 5,
    Completed = 6,
    Cancelled = 7,
    Failed = 8,
    // Approval and receiving steps the transfer validation and stock queries still use
    Approved = 9,
    PendingAtDestination = 10,
    Received = 11,
    Rejected = 12,
    Delivered = 13,
    // Receipt and picking states the transfer screens and edits still name
    PartiallyReceived = 14,
    ReceivedWithExceptions = 15,
    Picking = 16
}

public enum TransferTemplateType
{
    Bundle = 0, // Bundle: Multiple different items grouped together
    Kit = 1 // Kit: Finite quantities, must be ordered together
}

public enum TwoFactorAdminResetOutcome
{
    /// <summary>
    /// Reset is 0, so default(TwoFactorAdminResetOutcome) is Reset.
    /// </summary>
    Reset,
    NotFound,
    Refused
}

public enum TwoFactorAttempt
{
    /// <summary>
    /// Allowed is 0, so default(TwoFactorAttempt) is Allowed.
    /// </summary>
    Allowed,
    Locked,
    Busy,
    Failed,
    NotRecorded,
}

public enum WaypointStatus
{
    /// <summary>
    /// Pending is 0 and is the default.
    /// </summary>
    Pending,
    Arrived,
    Departed,
    Skipped,
    Cancelled,
    Failed = 5
}
