/*
 * Reasons an inspection snapshot was taken, each with a fixed numeric value and a Display label.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum InspectionSnapshotType
    {
        [Display(Name = "Sent to Customer")]
        SentToCustomer = 0,

        /// <summary>
        /// Explicit numbers keep each member's value fixed whatever the declaration order.
        /// </summary>
        [Display(Name = "Pre-Edit")]
        PreEdit = 1,

        [Display(Name = "Job Started")]
        JobStarted = 2,

        [Display(Name = "Manual Save")]
        ManualSave = 3
    }
}
