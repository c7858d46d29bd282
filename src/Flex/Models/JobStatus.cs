/*
 * Job lifecycle states with Display labels; the numeric values do not follow declaration order.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum JobStatus
    {
        [Display(Name = "Draft")]
        Draft = 0,
        /// <summary>
        /// Value 9 sits between Draft and Estimated here but numerically after Outstanding, so
        /// sorting by value differs.
        /// </summary>
        [Display(Name = "Inspection In Progress")]
        InspectionInProgress = 9,
        [Display(Name = "Estimated")]
        Estimated = 1,
        /// <summary>
        /// Value 10 likewise follows Estimated only in declaration order.
        /// </summary>
        [Display(Name = "Awaiting Option Selection")]
        AwaitingOptionSelection = 10,
        [Display(Name = "Scheduled")]
        Scheduled = 2,
        [Display(Name = "In Progress")]
        InProgress = 3,
        [Display(Name = "Completed")]
        Completed = 4,
        [Display(Name = "Invoiced")]
        Invoiced = 5,
        [Display(Name = "Paid")]
        Paid = 6,
        [Display(Name = "Cancelled")]
        Cancelled = 7,
        [Display(Name = "Outstanding")]
        Outstanding = 8
    }
}
