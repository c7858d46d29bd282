using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Checklist save variants. Wrappers stay per-controller because the
    /// index wraps failures in a divergent envelope; the issues+completion
    /// SAVE was state-for-state identical and lives here once.
    /// </summary>
    public interface IJobChecklistService
    {
        /// <summary>
        /// Issues revalidation + checklist save + PURE completion-clear,
        /// in the EXACT original order. The
        /// wrappers' SuccessMessage strings
        /// differ ("Issues and checklist saved." vs "Checklist saved."),
        /// so the service owns the message via this absorbed deviation
        /// flag rather than the wrappers reconstructing on a success
        /// result. Per-wrapper failure containment lives in the wrapper.
        /// </summary>
        Task<JobWorkflowResult> SaveAsync(int jobId, ApplicationUser actor, ChecklistSaveRequest request);

        /// <summary>
        /// Transition-only: Index.cshtml flags the return as route-node
        /// receive so JobViewer auto-opens the Walkthrough tab — the
        /// accordion is now per-tab, so the Manage Items tab holding the
        /// real checklist form (the save target) was no longer active and
        /// left the Walkthrough fields blank. Level-trigger keying on the
        /// checklist fields themselves was tried and rejected: federation
        /// writes and save echoes cannot be distinguished with certainty,
        /// so every gesture would have risked switching tabs back
        /// unrequested. Lives in both JobsController AND
        /// InventoryManagementController — both Index pages render the
        /// shared _JobModal with the same tab accordion.
        /// </summary>
        Task<JobWorkflowResult> SaveWalkthroughAsync(int jobId, ApplicationUser actor, ChecklistSaveRequest request, bool finishToEdit);
    }
}
