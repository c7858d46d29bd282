/*
 * Filters jobs by a set of progress tag ids, where the id NoTag (0) selects jobs with no tag.
 * Apply builds the query and Matches checks one value in memory; a null or empty set means no
 * filtering in both.
 */
using Flex.Models;

namespace Flex.Services;

/// <summary>Shared rules for list filtering by progress tag (including Untagged).</summary>
public static class JobProgressTagFilter
{
    public const int NoTag = 0;

    public static IQueryable<Job> Apply(IQueryable<Job> query, IReadOnlyCollection<int>? tagIds)
    {
        if (tagIds == null || tagIds.Count == 0)
            return query;

        var includeNoTag = tagIds.Contains(NoTag);
        // Negative ids are dropped and duplicates removed. For example, {0, 3, 3, -1} gives
        // includeNoTag true and ids [3], so the last query returns untagged jobs plus jobs tagged
        // 3.
        var ids = tagIds.Where(i => i > 0).Distinct().ToList();

        if (includeNoTag && ids.Count == 0)
            return query.Where(j => j.ProgressTagId == null);

        if (!includeNoTag)
            return query.Where(j => j.ProgressTagId != null && ids.Contains(j.ProgressTagId.Value));

        return query.Where(j => j.ProgressTagId == null || ids.Contains(j.ProgressTagId.Value));
    }

    public static bool Matches(int? progressTagId, IReadOnlyCollection<int>? tagIds)
    {
        if (tagIds == null || tagIds.Count == 0)
            return true;

        if (progressTagId.HasValue)
            return tagIds.Contains(progressTagId.Value);

        return tagIds.Contains(NoTag);
    }
}
