using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Models;
using ModelContextProtocol;

namespace Flex.Mcp;

/// <summary>
/// Tool response page: the items plus the next cursor, or null on the final page.
/// </summary>
public sealed record McpPage<T>(IReadOnlyList<T> Items, string NextCursor);

/// <summary>Compact job row for list views.</summary>
public sealed record McpJobSummary(
    int Id,
    string JobNumber,
    string JobType,
    string StatusToken,
    string StatusName,
    string PaymentStatus,
    int CustomerId,
    string CustomerName,
    string Description,
    DateTime? ScheduledDate,
    int? Duration,
    DateTime? StartDate,
    DateTime? CompletedDate,
    decimal Total,
    DateTime CreatedDate,
    DateTime ModifiedDate,
    /// <summary>The job's single work-phase overlay, null when none is set.</summary>
    McpJobProgressTag ProgressTag = null,
    /// <summary>The job's descriptive tag names (case-insensitive, ascending), empty when none.</summary>
    IReadOnlyList<string> Tags = null);

/// <summary>A user assigned to the job, with the schedule group of the assignment.</summary>
public sealed record McpJobAssignee(string UserId, string Name, int? ScheduleGroupId, string ScheduleGroupName);

/// <summary>A job material line.</summary>
public sealed record McpJobMaterialLine(
    int LineId,
    int? ItemTemplateId,
    string ItemName,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal Total,
    string Status);

/// <summary>A job labor line.</summary>
public sealed record McpJobLaborLine(int LaborItemId, string Description, decimal EstimatedHours, decimal Rate, decimal Total);

/// <summary>
/// A job's work-phase overlay identity: the row id, its name, its group, and its chip color.
/// </summary>
public sealed record McpJobProgressTag(int Id, string Name, string Group, string Color);

/// <summary>
/// A work-phase tag definition in full: its identity, display order, active flag and auto-apply setting.
/// </summary>
public sealed record McpJobProgressTagDefinition(
    int Id,
    string Name,
    string Group,
    string Color,
    int DisplayOrder,
    bool IsActive,
    string AutoApplyOn);

/// <summary>A custom job charge with its applied discount.</summary>
public sealed record McpJobCharge(
    int Id,
    string Name,
    string Description,
    decimal Price,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal EffectivePrice);

/// <summary>A job's service-location snapshot.</summary>
public sealed record McpJobSiteAddress(
    int CustomerAddressId,
    string Name,
    string Address,
    string Address2,
    string City,
    string State,
    string PostalCode,
    string Country);

/// <summary>Full customer view.</summary>
public sealed record McpCustomer(
    int Id,
    string Name,
    string CompanyName,
    string CustomerType,
    string PrimaryContact,
    string Email,
    string Phone,
    string MobilePhone,
    string Address,
    string Address2,
    string City,
    string State,
    string PostalCode,
    string Country,
    string TaxId,
    bool? IsTaxExempt,
    string CustomerStatus,
    decimal CreditLimit,
    decimal CurrentBalance,
    decimal StoreCreditBalance,
    bool IsActive,
    DateTime CreatedDate,
    DateTime? ModifiedDate,
    bool IsMember,
    DateTime? MembershipExpiresOn,
    /// <summary>The customer's descriptive tag names (case-insensitive, ascending), empty when none.</summary>
    IReadOnlyList<string> Tags,
    /// <summary>The customer's lead-source name, null when none.</summary>
    string LeadSourceName = null);

/// <summary>
/// One service location of a customer, with its mailing, active and primary flags and its notes.
/// </summary>
public sealed record McpCustomerLocation(
    int Id,
    int CustomerId,
    string Name,
    string Address,
    string Address2,
    string City,
    string State,
    string PostalCode,
    string Country,
    bool IsMailingAddress,
    bool IsActive,
    string Notes,
    DateTime CreatedDate,
    DateTime? ModifiedDate,
    /// <summary>True when the location is the customer's primary location.</summary>
    bool IsPrimary = false);

/// <summary>The soft-deleted customer and the service's message.</summary>
public sealed record McpCustomerDeleted(int Id, string Message);

/// <summary>Schedule group detail with member rows.</summary>
public sealed record McpScheduleGroup(
    int Id,
    string Name,
    string Description,
    string ColorHex,
    int? ParentGroupId,
    string ParentGroupName,
    int DisplayOrder,
    IReadOnlyList<McpScheduleGroupMember> Members,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// A schedule group member: the user, the display name, and whether the member leads the group.
/// </summary>
public sealed record McpScheduleGroupMember(
    string UserId,
    string Name,
    bool IsLead);
