/*
 * Log entry for one received webhook, keeping its type, unique event id, optional Square payment
 * id and raw JSON body. It records when the webhook arrived and when it was processed, whether
 * processing succeeded, any error, the retry count, the request method and status code, and
 * optional links to a payment and an organization.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class WebhookLog : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string WebhookType { get; set; } = string.Empty; // "payment.updated", "payment.created", etc.

    [StringLength(200)]
    public string? SquarePaymentId { get; set; }

    [Required]
    [StringLength(200)]
    public string EventId { get; set; } = string.Empty; // Unique webhook event ID

    [Required]
    public string RawPayload { get; set; } = string.Empty; // Full webhook JSON

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed, so callers need not set it.
    /// </summary>
    [Required]
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ProcessedAt { get; set; }

    [Required]
    public bool ProcessedSuccessfully { get; set; } = false;

    [StringLength(2000)]
    public string? ErrorMessage { get; set; }

    public int? RetryCount { get; set; } = 0;

    // Navigation properties
    public int? PaymentId { get; set; }

    public virtual Payment? Payment { get; set; }

    // Request context
    [StringLength(50)]
    public string? HttpMethod { get; set; }

    public int? StatusCode { get; set; }

    public int? OrganizationId { get; set; }

    public virtual Organization Organization { get; set; } = null!;

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
