/*
 * Serves one page of a query by keyset paging. An after cursor holding an entity's SyncId is
 * looked up to its integer Id, and rows with a greater Id are taken in Id order. The last returned
 * row's SyncId becomes the next cursor. The requested limit is clamped before querying, and one
 * extra row is fetched to tell whether more remain.
 */
using Flex.Models;
using Flex.ViewModels.Api.V1.Common;
using Microsoft.EntityFrameworkCore;

namespace Flex.Api;

public static class CursorPaging
{
    public const int DefaultLimit = 50;
    public const int MaxLimit = 200;

    private const string IdProperty = "Id";
    private const string SyncIdProperty = nameof(ISyncable.SyncId);

    /// <summary>
    /// Null, zero or negative gives 50; 500 gives 200; 30 stays 30.
    /// </summary>
    public static int NormalizeLimit(int? limit) => !limit.HasValue || limit.Value <= 0
        ? DefaultLimit : Math.Min(limit.Value, MaxLimit);

    public static async Task<PagedResponse<TDto>> PageAsync<T, TDto>(
        IQueryable<T> query,
        string? after,
        int? limit,
        Func<T, Guid> syncIdOf,
        Func<T, TDto> map,
        CancellationToken ct = default)
        where T : class, ISyncable
    {
        int pageSize = NormalizeLimit(limit);
        IQueryable<T> filtered = query;

        // An unparseable cursor is ignored and paging starts from the first row.
        if (!string.IsNullOrEmpty(after) && Guid.TryParse(after, out Guid afterSyncId))
        {
            int? afterId = await query
                .Where(e => e.SyncId == afterSyncId)
                .Select(e => (int?)EF.Property<int>(e, IdProperty))
                .FirstOrDefaultAsync(ct);

            // Unknown cursor: hand the caller back the start rather than an empty set,
            // so a stale cursor self-heals.
            if (afterId.HasValue)
            {
                int afterIdValue = afterId.Value;
                filtered = filtered.Where(e => EF.Property<int>(e, IdProperty) > afterIdValue);
            }
        }

        // With pageSize 50 this asks for 51 rows; getting 51 means more exist, so the 51st is
        // dropped below.
        List<T> page = await filtered.OrderBy(e => EF.Property<int>(e, IdProperty)).Take(pageSize + 1).ToListAsync(ct);

        bool hasMore = page.Count > pageSize;
        if (hasMore)
            page.RemoveAt(page.Count - 1);
        string? nextCursor = hasMore ? syncIdOf(page[^1]).ToString() : null;

        return new PagedResponse<TDto>
        {
            Items = page.Select(map).ToList(),
            NextCursor = nextCursor,
            HasMore = hasMore,
            // Echo the clamped limit, so a client that sent limit=500 sees 200
            // and can stop assuming its request was honoured.
            Limit = pageSize
        };
    }
}
