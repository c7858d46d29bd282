using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Mcp;

/// <summary>
/// Shared list-paging for the MCP list tools, so every list uses the same limit handling and the
/// same keyset cursor. A cursor is the last Sync Id of the page before it.
/// </summary>
internal static class McpPaging
{
    /// <summary>Page size used when the caller gives none.</summary>
    public const int DefaultLimit = 50;

    /// <summary>Largest accepted page size.</summary>
    public const int MaxLimit = 200;

    /// <summary>Normalises a caller-supplied <c>limit</c> to the 1..<see cref="MaxLimit"/> range.</summary>
    public static int NormalizeLimit(int? limit)
        => limit is null or <= 0 ? DefaultLimit : Math.Min(limit.Value, MaxLimit);

    /// <summary>
    /// Returns one slice of <paramref name="query"/> (already ordered by <c>Id</c> ascending) as
    /// <typeparamref name="TDto"/>s, with the cursor for the next slice. <paramref name="after"/> is
    /// the previous page's <c>nextCursor</c> (the last item's Sync Id); an unparseable or unknown
    /// value starts from the beginning.
    /// </summary>
    public static async Task<McpPage<TDto>> PageAsync<T, TDto>(
        IQueryable<T> query, string? after, int? limit,
        Func<T, Guid> syncIdOf, Func<T, TDto> map, CancellationToken ct = default)
        where T : class, ISyncable
    {
        // Resolve the cursor's Sync Id to the row's Id - the order key paged over below.
        int afterIdValue = 0;
        // A null, blank or unparseable cursor leaves afterIdValue at 0, so paging starts from the
        // first row instead of failing.
        if (Guid.TryParse(after, out var afterSyncId))
        {
            // The Sync Id is looked up through the same filtered query. A cursor for a row outside
            // this list resolves to nothing and also restarts from the beginning.
            var resolved = await query
                .Where(e => e.SyncId == afterSyncId)
                .Select(e => (int?)EF.Property<int>(e, "Id"))
                .FirstOrDefaultAsync(ct);
            afterIdValue = resolved ?? 0;
        }

        var take = NormalizeLimit(limit);
        // One extra row is fetched to learn whether another page exists without a count query.
        // With limit 50, up to 51 rows are read, and a 51st row means hasMore.
        var rows = await query
            .Where(e => EF.Property<int>(e, "Id") > afterIdValue)
            .Take(take + 1)
            .ToListAsync(ct);
        var hasMore = rows.Count > take;
        // Drops the extra row so the page never holds more than take items.
        var slice = hasMore ? rows.GetRange(0, take) : rows;
        return new McpPage<TDto>(
            slice.Select(map).ToList(),
            // The wire cursor is the row's Sync Id rather than its numeric order key.
            hasMore ? syncIdOf(slice[^1]).ToString() : null);
    }
}
