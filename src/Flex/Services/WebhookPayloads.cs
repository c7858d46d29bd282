namespace Flex.Services;

/// <summary>
/// Event-specific payload shapes. Each is an immutable record with value equality.
///
/// Keep properties scalar — navigation collections re-introduce circular-reference concerns when the
/// payload is serialized.
/// </summary>
public sealed record PurchaseOrderWebhookData
{
    public int Id { get; init; }
    public string? OrderNumber { get; init; }
    /// <summary>
    /// VendorId and Total are nullable here, unlike CustomerId and Total on the sales order
    /// payload, so a missing vendor or total stays distinct from 0.
    /// </summary>
    public int? VendorId { get; init; }
    public string? Status { get; init; }
    public string? PreviousStatus { get; init; }
    public decimal? Total { get; init; }
}

public sealed record SalesOrderWebhookData
{
    public int Id { get; init; }
    public string? OrderNumber { get; init; }
    public int CustomerId { get; init; }
    public string? Status { get; init; }
    public string? PreviousStatus { get; init; }
    public decimal Total { get; init; }
}

public sealed record VendorWebhookData
{
    public int Id { get; init; }
    public string? Name { get; init; }
    public bool IsActive { get; init; }
}
