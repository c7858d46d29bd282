using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// One outbound webhook delivery attempt + its outcome. Append-only log;
    /// useful for the in-app "Delivery log" view and to debug intermittent
    /// failures. Cloud-only — never syncs.
    /// </summary>
    public class WebhookDelivery
    {
        /// <summary>
        /// A long key because this log only grows, so rows accumulate faster than on synced
        /// entities.
        /// </summary>
        public long Id { get; set; }

        public int OrganizationId { get; set; }

        /// <summary>
        /// A plain key with no navigation property.
        /// </summary>
        public int SubscriptionId { get; set; }

        /// <summary>Event name e.g. "PaymentReceived", "ping".</summary>
        [Required]
        [StringLength(64)]
        public string EventType { get; set; } = string.Empty;

        /// <summary>The exact JSON body posted, for debugging.</summary>
        [Required]
        public string PayloadJson { get; set; } = string.Empty;

        /// <summary>HTTP status code returned, or null if the request failed entirely.</summary>
        public int? ResponseStatus { get; set; }

        /// <summary>
        /// Success is stored separately from ResponseStatus, so the rule for what counts as success
        /// lives with whoever writes the row.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Counts the attempts recorded in this one row.
        /// </summary>
        public int AttemptCount { get; set; }

        [StringLength(1024)]
        public string? Error { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime? DeliveredUtc { get; set; }
    }
}
