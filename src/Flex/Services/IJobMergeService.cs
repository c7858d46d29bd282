using Flex.Models;

namespace Flex.Services;

/// <summary>Merges one job into another. Core now to back the service API.</summary>
public interface IJobMergeService
{
    Task<List<MergeCandidate>> GetMergeCandidatesAsync(int targetJobId, int organizationId);
    /// <summary>
    /// sourceJobId is folded into targetJobId. Both are ints, so a call with them swapped still
    /// compiles.
    /// </summary>
    Task<JobMergeResult> MergeAsync(int targetJobId, int sourceJobId, int organizationId, string userEmail, string userName);
}
