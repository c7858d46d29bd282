using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex.Services;

/// <summary>
/// Shared JSON settings, so that every webhook payload is serialized with the same envelope shape
/// before it is stored in <c>WebhookDelivery.PayloadJson</c>.
/// </summary>
public static class WebhookJson
{
    /// <summary>
    /// Changing these options changes the JSON shape of every new payload that subscribers receive,
    /// including the envelope's data.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string SerializeEnvelope(int organizationId, string eventType, object data, DateTime occurredAtUtc)
    {
        // The envelope keys come from JsonPropertyName, not the naming policy. Data is typed as
        // object, so its runtime type's properties are written, camelCased.
        var envelope = new WebhookEnvelope(eventType, occurredAtUtc, organizationId, data);
        return JsonSerializer.Serialize(envelope, Options);
    }
}

/// <summary>
/// Thin envelope shape that is stored in <c>WebhookDelivery.PayloadJson</c> and sent to subscribers.
/// </summary>
public sealed record WebhookEnvelope(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("occurredAt")] DateTime OccurredAt,
    [property: JsonPropertyName("organizationId")] int OrganizationId,
    [property: JsonPropertyName("data")] object Data);

// ── Typed payload records (kept minimal: only the fields that subscribers reliably need) ──

public sealed record JobWebhookData
{
    public int Id { get; init; }
    public string? JobNumber { get; init; }
    public int? CustomerId { get; init; }
    public string? Status { get; init; }
    public string? PreviousStatus { get; init; }
    public DateTime? ScheduledDate { get; init; }
    public DateTime? ScheduledEnd { get; init; }
    public IReadOnlyList<string>? AssigneeUserIds { get; init; }
}

/// <summary>
/// Payload for job.progress_changed.
/// </summary>
public sealed record JobProgressWebhookData
{
    public int Id { get; init; }
    public int JobId { get; init; }
    public string? JobNumber { get; init; }
    public string? Status { get; init; }
    public int? TagId { get; init; }
    public string? TagName { get; init; }
    /// <summary>The group header of the tag.</summary>
    public string? GroupName { get; init; }
    /// <summary>
    /// Null previous-tag fields are left out of the JSON rather than written as null.
    /// </summary>
    public int? PreviousTagId { get; init; }
    public string? PreviousTagName { get; init; }
}

public sealed record InvoiceWebhookData
{
    public int Id { get; init; }
    public string? InvoiceNumber { get; init; }
    public int? JobId { get; init; }
    public int? CustomerId { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Total is non-nullable, so it is always written, even at 0, because the options skip only
    /// nulls.
    /// </summary>
    public decimal Total { get; init; }
    public decimal AmountPaid { get; init; }
}
