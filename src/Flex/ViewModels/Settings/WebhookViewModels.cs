/*
 * Carries webhook subscription data for settings pages: the subscription list, a create form, a
 * delivery log and a one-time display of a new subscription's signing secret.
 * CreateWebhookViewModel pairs the posted Events list with AvailableEvents, the choices the form
 * offers. Delivery items record attempts, with nullable response status and delivery time for when
 * no value exists.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Settings;

public class WebhooksIndexViewModel
{
    public List<WebhookListItemViewModel> Subscriptions { get; set; } = new();
    public bool IsWebHosted { get; set; }
}

public class WebhookListItemViewModel
{
    public int Id { get; set; }
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty collection expression, never null by default.
    /// </summary>
    public IReadOnlyList<string> Events { get; set; } = [];
    public bool IsActive { get; set; }
    public int ConsecutiveFailureCount { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastDeliveryUtc { get; set; }
}

public class CreateWebhookViewModel
{
    /// <summary>
    /// Required and StringLength(2048) are the only checks declared on the URL.
    /// </summary>
    [Required]
    [StringLength(2048)]
    [Display(Name = "Payload URL")]
    public string Url { get; set; } = string.Empty;

    [Display(Name = "Events")]
    public List<string> Events { get; set; } = new();

    public IReadOnlyList<string> AvailableEvents { get; set; } = [];
}

public class WebhookDeliveriesViewModel
{
    public List<WebhookDeliveryItemViewModel> Deliveries { get; set; } = new();
    public bool IsWebHosted { get; set; }
}

public class WebhookDeliveryItemViewModel
{
    /// <summary>
    /// A long, while SubscriptionId is an int; the two are separate id spaces.
    /// </summary>
    public long Id { get; set; }
    public int SubscriptionId { get; set; }
    public string? SubscriptionUrl { get; set; }
    public string EventType { get; set; } = string.Empty;
    public bool Success { get; set; }
    /// <summary>
    /// Nullable, so a delivery with no HTTP status can still be recorded.
    /// </summary>
    public int? ResponseStatus { get; set; }
    public int AttemptCount { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? DeliveredUtc { get; set; }
}

/// <summary>The one-time display of a new subscription's signing secret.</summary>
public class WebhookCreatedViewModel
{
    public string Url { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}
