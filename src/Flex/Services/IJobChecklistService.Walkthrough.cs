using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Saves a job's checklist and returns the workflow result.
    /// </summary>
    public interface IJobChecklistService
    {
        /// <summary>
        /// This is the standard save. SaveWalkthroughAsync reuses it when finishToEdit is true.
        /// </summary>
        Task<JobWorkflowResult> SaveAsync(int jobId, ApplicationUser actor, ChecklistSaveRequest request);

        /// <summary>
        /// Walkthrough save path ("walkthrough stays open").
        /// <paramref name="finishToEdit"/> = true: non-destructive edit-boundary
        /// convert + save the same way <see cref="SaveAsync"/> does, but the job
        /// stays a pencil Proposal and the session survives (the user returns to
        /// working it). false: stash to the walkthrough cart for later standup;
        /// no standup gates, the pencil state, prices, or stock are untouched.
        /// </summary>
        Task<JobWorkflowResult> SaveWalkthroughAsync(
            int jobId,
            ApplicationUser actor,
            ChecklistSaveRequest request,
            bool finishToEdit);
    }
}
