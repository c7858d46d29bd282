using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Simplified customer status for tracking relationship quality.
    /// This is a single status, not stackable like advertisement categories.
    /// </summary>
    public enum CustomerStatus
    {
        /// <summary>
        /// No special status - normal customer relationship.
        /// Default value for new customers.
        /// </summary>
        [Display(Name = "None")]
        None = 0,

        /// <summary>
        /// Customer marked as preferred/VIP.
        /// Indicates a favorable customer relationship.
        /// </summary>
        [Display(Name = "Preferred")]
        Preferred = 1,

        /// <summary>
        /// Customer marked as difficult or problematic.
        /// Used for internal tracking only - does NOT affect any product availability or pricing.
        /// System-wide business rule.
        /// </summary>
        [Display(Name = "Difficult")]
        Difficult = 2
    }
}
