/*
 * Declares the tag operations, each scoped to one organization through orgId and cancellable
 * through a token. Lookups return TagChip or TagUsage lists. Pool upkeep returns TagWriteResult,
 * and replacing the tags on a customer or a job by name returns TagSetResult.
 */
using Flex.ViewModels.Tags;

namespace Flex.Services;

/// <summary>
/// The organization's tag pool for accounts and jobs: lookup, the links on a customer or a job,
/// and the create/rename/merge/delete upkeep.
/// </summary>
public interface ITagService
{
    Task<IReadOnlyList<TagChip>> SearchAsync(int orgId, string query, int limit = 20, CancellationToken ct = default);

    Task<IReadOnlyList<TagUsage>> ListWithUsageAsync(int orgId, CancellationToken ct = default);

    Task<TagWriteResult> CreateAsync(
        int orgId, string name, string? colorHex, string? actorUserId, CancellationToken ct = default);

    Task<TagWriteResult> UpdateAsync(
        int orgId, int tagId, string? name, string? colorHex, bool? isActive, CancellationToken ct = default);

    Task<TagWriteResult> MergeAsync(int orgId, int sourceTagId, int targetTagId, CancellationToken ct = default);

    Task<TagWriteResult> DeleteUnusedAsync(int orgId, int tagId, CancellationToken ct = default);

    /// <summary>
    /// Tags here are given by name, not by id, with allowCreate and the acting user id passed along
    /// with them.
    /// </summary>
    Task<TagSetResult> SetCustomerTagsAsync(
        int orgId, int customerId, IEnumerable<string> names, bool allowCreate,
        string? actorUserId, CancellationToken ct = default);

    Task<TagSetResult> SetJobTagsAsync(
        int orgId, int jobId, IEnumerable<string> names, bool allowCreate,
        string? actorUserId, CancellationToken ct = default);
}
