using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Handles auto-starting jobs when an attribute is recorded.
    ///
    /// Rules:
    /// - Job.Type != Normal → no-op (Completed is terminal for regular Jobs;
    ///   VOIDED and SALE_COMPLETED are terminal too; Contracts use the separate
    ///   contract lifecycle)
    /// - Job.Status == Active || Job.Status == OnHold → no-op
    /// - Otherwise: set Status = InProgress, AssignedDate = UtcNow,
    ///   append job update with Type = StatusChanged and
    ///   Description containing `auto-started from {trigger}`.
    /// </summary>
    public interface IJobLifecycleService
    {
        /// <summary>
        /// Auto-transitions a Draft/InProgress/ContingentInProgress job to InProgress
        /// when an attribute is recorded. Returns true if a transition occurred.
        /// `trigger` is a free-text label describing the originating action
        /// (e.g., "Start" or "AttributeScan") that gets embedded in the
        /// JobUpdate row for audit purposes.
        /// </summary>
        Task<bool> AutoStartJobAsync(Job job, string createdBy, string createdByName, string trigger);
    }
}
