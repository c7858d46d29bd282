using System.Collections.Generic;
using System.Linq;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Shared tag-filter predicates so every list/report endpoint applies the
/// tag filter identically.
/// </summary>
public static class TagQueryExtensions
{
    /// <param name="tagIds">Selected tag ids; empty/null = no filtering.</param>
    /// <param name="matchAll">
    /// true = row must carry every selected tag; false = any one of them.
    /// </param>
    public static IQueryable<Customer> WhereTagged(
        this IQueryable<Customer> query, IReadOnlyCollection<int>? tagIds, bool matchAll)
    {
        // Null or empty means no filter at all, not "match nothing".
        if (tagIds == null || tagIds.Count == 0)
        {
            return query;
        }

        if (!matchAll)
        {
            // Copied to a list so Contains can translate to an SQL IN over the ids.
            var ids = tagIds.ToList();
            return query.Where(c => c.CustomerTags.Any(ct => ids.Contains(ct.TagId)));
        }

        // Each distinct id adds one ANDed Any. For example, tags {3, 5, 5} require both 3 and 5
        // and produce two predicates, not three.
        foreach (var tagId in tagIds.Distinct())
        {
            query = query.Where(c => c.CustomerTags.Any(ct => ct.TagId == tagId));
        }

        return query;
    }

    public static IQueryable<Job> WhereTagged(
        this IQueryable<Job> query, IReadOnlyCollection<int>? tagIds, bool matchAll)
    {
        if (tagIds == null || tagIds.Count == 0)
        {
            return query;
        }

        if (!matchAll)
        {
            var ids = tagIds.ToList();
            return query.Where(j => j.JobTags.Any(jt => ids.Contains(jt.TagId)));
        }

        foreach (var tagId in tagIds.Distinct())
        {
            query = query.Where(j => j.JobTags.Any(jt => jt.TagId == tagId));
        }

        return query;
    }
}
