using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines the type of status selector available for a task or subtask on a job inspection.
    /// Built-in types:
    /// - CheckboxOnly: Just a completion checkbox, no quality grade
    /// - PassFail: Pass/Fail/N/A selector
    /// - PassNeedsAttentionFail: Pass/Needs Attention/Fail selector
    /// - PassNeedsAttentionFailNA: Pass/Needs Attention/Fail/N/A selector
    /// - Custom: Uses CustomStatusOptions from the TaskOrInspectionArea
    /// </summary>
    public enum InspectionStatusFieldType
    {
        /// <summary>
        /// Only a completion checkbox; no quality grade is recorded.
        /// </summary>
        [Display(Name = "Checkbox Only")]
        CheckboxOnly = 0,
        [Display(Name = "Pass/Fail")]
        PassFail = 1,
        [Display(Name = "Pass/Needs Attention/Fail")]
        PassNeedsAttentionFail = 2,
        [Display(Name = "Pass/Needs Attention/Fail/N/A")]
        PassNeedsAttentionFailNA = 3,
        /// <summary>
        /// Takes its options from CustomStatusOptions on the task or inspection area rather than a
        /// built-in set.
        /// </summary>
        [Display(Name = "Custom")]
        Custom = 4
    }
}
