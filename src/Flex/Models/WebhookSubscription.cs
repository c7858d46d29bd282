using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Flex.Models
{
    /// <summary>
    /// A cloud customer-configured webhook endpoint that receives event notifications.
    /// Tenant-scoped (per-Organization).
    /// </summary>
    public class WebhookSubscription : ISyncable
    {
        /// <summary>Raw random bytes used to generate signing secrets.</summary>
        public const int SecretRandomBytes = 32;

        public int Id { get; set; }

        public int OrganizationId { get; set; }

        public virtual Organization Organization { get; set; } = null!;

        /// <summary>Destination URL — `https://example.com/flex`. Trailing slash optional.</summary>
        [Required]
        [StringLength(2048)]
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Comma-separated list of event types this endpoint subscribes to (e.g. "PaymentReceived,PaymentVoided").
        /// Stored as a single string for cheap query ("does this sub match this type?").
        /// </summary>
        [Required]
        [StringLength(1024)]
        public string EventsCsv { get; set; } = string.Empty;

        /// <summary>
        /// Per-subscription HMAC-SHA256 signing secret used to sign every delivery.
        /// </summary>
        [Required]
        [StringLength(128)]
        public string Secret { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Starts at 0; nothing here resets it or deactivates the subscription when it grows.
        /// </summary>
        public int ConsecutiveFailureCount { get; set; }

        [StringLength(450)]
        public string? CreatedByUserId { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? LastDeliveryUtc { get; set; }

        /// <summary>Soft-delete flag.</summary>
        public bool IsDeleted { get; set; }

        // V2 Sync Properties
        /// <summary>Globally unique identifier for sync (required for ISyncable contract).</summary>
        public Guid SyncId { get; set; }
        /// <summary>Last time this entity was synced with the central server.</summary>
        public DateTime? LastSyncedUtc { get; set; }
        /// <summary>Version number for conflict detection.</summary>
        public int SyncVersion { get; set; }
        /// <summary>Indicates if this entity has unsynced changes.</summary>
        public bool IsPendingSync { get; set; }

        /// <summary>Comma-separated event types parsed as an enumerable for read paths.</summary>
        [NotMapped]
        public IReadOnlyList<string> Events
        {
            // Blank CSV returns an empty list, and splitting trims entries and drops empty ones.
            // Example: " A, ,B" gives ["A","B"].
            get => string.IsNullOrWhiteSpace(EventsCsv)
                ? Array.Empty<string>()
                : EventsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A null assignment stores an empty string. Values are joined without validation, so
            // an entry that contains a comma splits into two when read back.
            set => EventsCsv = value == null ? string.Empty : string.Join(",", value);
        }

        /// <summary>True if this subscription should receive an event of the given type.</summary>
        public bool SubscribesTo(string eventType) => Events.Contains(eventType);
    }
}
