namespace Flex.ViewModels.Api.V1.Jobs;

/// <summary>One job in the v1 list; the base of <see cref="JobDetailDto"/>.</summary>
public class JobSummaryDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string JobNumber { get; set; } = "";
    public string JobType { get; set; } = "";
    /// <summary>The system status enum name.</summary>
    public string Status { get; set; } = "";
    /// <summary>The organization's status definition name, or the system status name.</summary>
    public string StatusName { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ScheduledDate { get; set; }
    /// <summary>Set only when the job is scheduled.</summary>
    public int? ScheduledDurationMinutes { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public decimal TotalPrice { get; set; }
}

public class JobSiteAddressDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Address2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
}

public class JobAssigneeDto
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public int? ScheduleGroupId { get; set; }
    public string? ScheduleGroupName { get; set; }
    public string? Notes { get; set; }
}

public class JobMaterialLineDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public int ItemTemplateId { get; set; }
    public string ItemTemplateName { get; set; } = "";
    public int Quantity { get; set; }
    public int DeliveredQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalPrice { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>Body of POST jobs/{id}/assignees: the users to assign; with <see cref="Replace"/> they
/// become the whole assignee set, otherwise they are added to it.</summary>
public sealed class AssignJobRequest
{
    public List<string>? UserIds { get; set; }
    public bool Replace { get; set; }
}
