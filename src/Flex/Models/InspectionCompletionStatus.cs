/*
 * Three steps of inspection progress, with explicit values zero to two and Display labels.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public enum InspectionCompletionStatus
    {
        [Display(Name = "Not Started")]
        NotStarted = 0,
        [Display(Name = "In Progress")]
        InProgress = 1,
        [Display(Name = "Completed")]
        Completed = 2
    }
}
