using Flex.Models;
using JobStatusModel = Flex.Models.JobStatus;

namespace Flex.Services;

/// <summary>
/// The job-status API calls this. Admin's pages still read
/// `JobStatusListViewModel` straight off the EF context; that is a Blazor-era page we
/// consume as-is, and folding it in would be the page rewrite we are not doing mid-port.
/// These methods and those queries want to converge eventually — not fixed here.
///
/// **Service-owned result.** Several of these methods answered "key not
/// found" by reaching for an `IResult`. Migration 005 seeds one shared system status per
/// `JobStatus` enum value, so the key (`organizationId`, `systemStatus`) is no longer a
/// unique index and a single `SingleOrDefaultAsync` threw
/// `InvalidOperationException: Sequence contains more than one matching element` against
/// the live database. They now `FirstOrDefaultAsync`; the no-match semantics are unchanged
/// for a single match and the throw is gone for many.
/// </summary>
public interface IJobStatusService
{
    Task<List<JobStatusDefinition>> GetStatusDefinitionsAsync(int organizationId);

    Task<JobStatusDefinition> GetStatusDefinitionAsync(int id);

    /// <summary>
    /// The organization's *own* system definition for a status, or null.
    ///
    /// Named for what it is: a system definition is shared (migration 005 seeds one for all
    /// organizations), so this method never could mean "*the* system status for the
    /// organization" no matter how it was implemented — there is no single one to return.
    /// For the legacy enum's meaning, `JobStatusDefinition.IsCustomStatus` is the test.
    /// </summary>
    Task<JobStatusDefinition> GetSystemStatusDefinitionAsync(int organizationId, JobStatusModel systemStatus);

    Task InitializeDefaultStatusesAsync(int organizationId, string userId);

    Task<JobStatusDefinition> CreateCustomStatusAsync(JobStatusDefinition status);

    Task<JobStatusDefinition> UpdateStatusDefinitionAsync(JobStatusDefinition status);

    /// <summary>
    /// The bool is the whole outcome. No reason comes back when a status is not deleted.
    /// </summary>
    Task<bool> DeleteStatusAsync(int id);

    /// <summary>
    /// Works on the Job instance passed in rather than on an id. It records userId as a string, not
    /// as an ApplicationUser.
    /// </summary>
    Task UpdateJobStatusAsync(Job job, int statusDefinitionId, string userId);

    /// <summary>
    /// Synchronous, unlike the rest of this contract, so callers can use it inline without
    /// awaiting.
    /// </summary>
    string GetStatusDisplayName(Job job);

    /// <summary>
    /// Synchronous, like GetStatusDisplayName, and takes the same Job argument.
    /// </summary>
    string GetStatusColor(Job job);
}
