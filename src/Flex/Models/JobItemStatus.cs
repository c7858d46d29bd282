using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents the status of a physical item within a job.
    /// Tracks whether the physical item has been actually used.
    /// </summary>
    public enum JobItemStatus
    {
        /// <summary>
        /// Values run from planning to final state; Returned applies only to items that were never
        /// used.
        /// </summary>
        [Display(Name = "Planned")]
        Planned = 0,     // Item is planned but not yet reserved

        [Display(Name = "Reserved")]
        Reserved = 1,    // Item is reserved

        /// <summary>
        /// The member is Used but it is displayed as "Delivered".
        /// </summary>
        [Display(Name = "Delivered")]
        Used = 2,        // Physical item has been used

        [Display(Name = "Returned")]
        Returned = 3,    // Item was returned to inventory (only available if never used)

        [Display(Name = "Cancelled")]
        Cancelled = 4    // Item was cancelled
    }
}
