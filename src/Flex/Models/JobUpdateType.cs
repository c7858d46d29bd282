using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Defines the type of job update/note for categorization and filtering
    /// </summary>
    public enum JobUpdateType
    {
        /// <summary>
        /// General note - no specific category
        /// </summary>
        [Display(Name = "General Note")]
        GeneralNote = 0,

        /// <summary>
        /// Progress update - information about installation progress
        /// </summary>
        [Display(Name = "Progress Update")]
        ProgressUpdate = 1,

        /// <summary>
        /// Issue/Problem - reporting an issue or problem discovered during installation
        /// </summary>
        [Display(Name = "Issue/Problem")]
        Issue = 2,

        /// <summary>
        /// Customer request - changes or requests from the customer
        /// </summary>
        [Display(Name = "Customer Request")]
        CustomerRequest = 3,

        /// <summary>
        /// Change order - modifications to the original scope
        /// </summary>
        [Display(Name = "Change Order")]
        ChangeOrder = 4,

        /// <summary>
        /// Delay notification - project delay or rescheduling
        /// </summary>
        [Display(Name = "Delay Notification")]
        Delay = 5,

        /// <summary>
        /// Material note - information about materials used or needed
        /// </summary>
        [Display(Name = "Material Note")]
        MaterialNote = 6,

        /// <summary>
        /// Completion note - final notes about job completion
        /// </summary>
        [Display(Name = "Completion Note")]
        CompletionNote = 7,

        /// <summary>
        /// Status change - note about job status changing
        /// </summary>
        [Display(Name = "Status Change")]
        StatusChange = 8,

        /// <summary>
        /// Schedule change - changes to job start/end dates
        /// </summary>
        [Display(Name = "Schedule Change")]
        ScheduleChange = 9,

        /// <summary>
        /// Payment - customer made a payment toward a job
        /// </summary>
        [Display(Name = "Payment")]
        Payment = 10,

        /// <summary>
        /// Return - items were returned to stock (e.g., unused inspection hardware)
        /// </summary>
        [Display(Name = "Return")]
        Return = 11,

        /// <summary>
        /// Photo - a photo was taken on a task and added to the activity feed
        /// </summary>
        [Display(Name = "Photo")]
        Photo = 12,

        /// <summary>
        /// Signature - a task completion signature was captured on a task
        /// </summary>
        [Display(Name = "Signature")]
        Signature = 13,

        /// <summary>
        /// Text message - a text message (e.g. an outbound "on my way" alert) 
        /// was sent in connection with this job, feed-visible but not a work task
        /// </summary>
        [Display(Name = "Text message")]
        TextMessage = 14
    }
}
