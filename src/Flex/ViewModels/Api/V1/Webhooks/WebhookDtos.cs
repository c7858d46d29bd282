namespace Flex.ViewModels.Api.V1.Webhooks;

/// <summary>
/// Streaming deliveries. Unlike the pull endpoint these are push: the client gives a URL and
/// it is POSTed to, signed.
/// </summary>
public sealed record WebhookSubscriptionDto(
    int Id,
    string Url,
    IReadOnlyList<string> Events,
    bool Active,
    DateTime CreatedAt,
    string SigningSecret);

public sealed class CreateWebhookSubscriptionRequest
{
    public string? Url { get; set; }
    /// <summary>
    /// Events has no initializer, so a body that omits it binds as null, not as an empty list.
    /// </summary>
    public List<string> Events { get; set; }
}

public sealed record WebhooksResponse(IReadOnlyList<WebhookSubscriptionDto> Webhooks);

public sealed record WebhookEventDto(string Name);

public sealed record WebhookEventsResponse(IReadOnlyList<WebhookEventDto> Events);
