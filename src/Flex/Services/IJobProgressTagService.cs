/*
 * Declares the operations on an organization's job progress tags: reading them flat, grouped or
 * one at a time, the tag writes that return a write result, reordering, and setting a job's tag.
 */
using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>The progress-tag list and the tag on jobs — used by the API and Admin.</summary>
public interface IJobProgressTagService
{
    /// <summary>
    /// includeInactive defaults to true, so a caller that omits it also gets inactive tags.
    /// </summary>
    Task<List<JobProgressTag>> ListAsync(int organizationId, bool includeInactive = true, CancellationToken ct = default);
    Task<List<JobProgressTagGroup>> ListGroupedAsync(int organizationId, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, and the lookup takes the organization id as well as the tag id.
    /// </summary>
    Task<JobProgressTag?> GetAsync(int id, int organizationId, CancellationToken ct = default);
    Task<JobProgressTagWriteResult> CreateAsync(JobProgressTagWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    Task<JobProgressTagWriteResult> UpdateAsync(int id, JobProgressTagWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    Task<JobProgressTagWriteResult> SetActiveAsync(int id, bool isActive, ApplicationUser actor, CancellationToken ct = default);
    Task<JobProgressTagWriteResult> MoveAsync(int id, int direction, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other writes, this returns a plain Task with no result to branch on.
    /// </summary>
    Task ReorderAsync(IReadOnlyList<int> orderedIds, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// tagId is nullable in the signature and note is optional.
    /// </summary>
    Task<JobProgressTagSetResult> SetJobTagAsync(int jobId, int? tagId, ApplicationUser actor, string? note = null, CancellationToken ct = default);
}
