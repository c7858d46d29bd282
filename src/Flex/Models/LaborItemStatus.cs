/*
 * Progress states of a labor line from planned to completed or cancelled, numbered zero to four
 * with Display labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum LaborItemStatus
    {
        [Display(Name = "Planned")]
        Planned = 0,
        [Display(Name = "Scheduled")]
        Scheduled = 1,
        [Display(Name = "In Progress")]
        InProgress = 2,
        [Display(Name = "Completed")]
        Completed = 3,
        [Display(Name = "Cancelled")]
        Cancelled = 4
    }
}
