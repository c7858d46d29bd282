namespace Flex.Services;

/// <summary>
/// Flattened customer webhook payload — safe to serialize and never holds a
/// reference to the change-tracker graph.
/// </summary>
public sealed record CustomerWebhookData
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Required yet nullable: every initializer must assign Email explicitly, even to null, or it
    /// fails to compile.
    /// </summary>
    public required string? Email { get; init; }
    public required string CustomerType { get; init; }
}

/// <summary>
/// Flattened transfer webhook payload.
/// </summary>
public sealed record TransferWebhookData
{
    public required int Id { get; init; }
    public int? SourceLocationId { get; init; }
    public int? DestinationLocationId { get; init; }
    public int? JobId { get; init; }
    public int? SalesOrderId { get; init; }
    public bool IsJobTransfer { get; init; }
    public bool IsSalesOrderTransfer { get; init; }
    public required string Status { get; init; }
    public DateTime? CompletedAt { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two payloads with identical lines are
    /// equal only when they share one list instance.
    /// </summary>
    public required IReadOnlyList<TransferWebhookLine> Lines { get; init; }
}

/// <summary>
/// Positional record: callers constructing it by position must keep this parameter order.
/// </summary>
public sealed record TransferWebhookLine(
    int? ItemId,
    int Quantity,
    int? QuantityDelivered,
    string Status);

public sealed record StockLowWebhookData
{
    public required int AlertId { get; init; }
    public required int ItemId { get; init; }
    public required string ItemName { get; init; }
    /// <summary>
    /// Unlike the required members, the location may be left unset and stay null.
    /// </summary>
    public int? LocationId { get; init; }
    public string? LocationName { get; init; }
    public required int CurrentStock { get; init; }
    public required int Threshold { get; init; }
}

/// <summary>
/// Item create/update payload, flattened so it never holds a
/// reference to the live change-tracking graph.
/// </summary>
public sealed record ItemWebhookData
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public int? CategoryId { get; init; }
    public bool IsDeleted { get; init; }

    /// <summary>Names of changed fields.</summary>
    public IReadOnlyList<string>? ChangedFields { get; init; }

    /// <summary>Names of properties whose values changed on this item row.</summary>
    public IReadOnlyList<string>? ChangedProperties { get; init; }

    /// <summary>Names of properties on this item's associated unit(s) whose values changed.</summary>
    public IReadOnlyList<string>? ChangedUnitProperties { get; init; }
}
