using Flex.Models;

namespace Flex.ViewModels.Customers
{
    /// <summary>
    /// Result of an <c>ILeadSourceService</c> mutation that returns a row (currently
    /// <c>UpdateAsync</c>). Carries the freshly-persisted <see cref="LeadSource"/> on success
    /// and an <see cref="Outcome"/> from the shared <see cref="LeadSourceWriteOutcome"/>
    /// enum on any non-success / failure path; <see cref="Message"/> is reserved for
    /// user-safe text on those paths.
    /// </summary>
    public sealed class LeadSourceWriteResult
    {
        public LeadSourceWriteOutcome Outcome { get; init; }
        public LeadSource? LeadSource { get; init; }
        public string? Message { get; init; }

        /// <summary>
        /// Number of <see cref="Customer"/> rows whose LeadSourceId was repointed to the merge
        /// target during a successful MergeAsync. Zero on other outcomes and on the empty-pool
        /// success path.
        /// </summary>
        public int CustomersMoved { get; init; }

        /// <summary>
        /// Derived from Outcome alone. A result built by Fail never reports success.
        /// </summary>
        public bool Succeeded => Outcome == LeadSourceWriteOutcome.Success;

        /// <summary>
        /// moved defaults to 0, so every success path other than a merge leaves CustomersMoved at
        /// zero.
        /// </summary>
        public static LeadSourceWriteResult Ok(LeadSource source, string? message = null, int moved = 0)
            => new() { Outcome = LeadSourceWriteOutcome.Success, LeadSource = source, Message = message, CustomersMoved = moved };
        /// <summary>
        /// The message is required here, unlike the optional message on the other Fail helpers.
        /// LeadSource stays null.
        /// </summary>
        public static LeadSourceWriteResult Fail(LeadSourceWriteOutcome outcome, string message)
            => new() { Outcome = outcome, Message = message };
    }
}
