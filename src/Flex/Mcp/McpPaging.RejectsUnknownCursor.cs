using Flex.Models;
using Microsoft.EntityFrameworkCore;

using ModelContextProtocol;

namespace Flex.Mcp;

/// <summary>
/// Stable paging for MCP list tools. Rows order by id ascending;
/// <see cref="ISyncable.SyncId"/> is the public, opaque, portable cursor.
/// </summary>
internal static class McpPaging
{
    public const int DefaultLimit = 50;
    public const int MaxLimit = 200;

    /// <summary>No limit means the default; beyond the cap means the cap.</summary>
    public static int NormalizeLimit(int? limit) =>
        limit is null or <= 0 ? DefaultLimit : Math.Min(limit.Value, MaxLimit);

    /// <summary>
    /// Applies the cursor (a row's <see cref="ISyncable.SyncId"/>), orders by id,
    /// and fetches one extra row to compute <see cref="McpPage{T}.NextCursor"/>.
    /// The query must already be organization-scoped and exclude deleted rows.
    /// </summary>
    public static async Task<McpPage<TDto>> PageAsync<T, TDto>(
        IQueryable<T> query,
        string? after,
        int? limit,
        Func<T, Guid> syncIdOf,
        Func<T, TDto> map,
        CancellationToken ct = default)
        where T : class, ISyncable
    {
        // Values of zero or below and null become 50, and anything above 200 becomes 200, so a
        // page never exceeds 200 rows.
        int take = NormalizeLimit(limit);

        // A cursor that does not parse as a Guid is ignored and the first page is returned; only a
        // well-formed but unknown SyncId is rejected.
        if (Guid.TryParse(after, out var afterSyncId))
        {
            // The lookup runs against the already-scoped query, so a cursor from another
            // organization or a deleted row is treated as unknown.
            var afterId = await query
                .AsNoTracking()
                .Where(x => x.SyncId == afterSyncId)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync(ct);

            if (afterId is null)
            {
                throw new McpException("The supplied cursor does not identify a record in this organization.");
            }

            var afterIdValue = afterId.Value;

            // Paging continues by id rather than by SyncId because ids ascend with the sort order
            // while SyncIds carry no order.
            query = query.Where(x => x.Id > afterIdValue);
        }

        var rows = await query
            .AsNoTracking()
            .OrderBy(x => x.Id)
            .Take(take + 1)
            .ToListAsync(ct);

        string? nextCursor = null;
        if (rows.Count > take)
        {
            rows.RemoveAt(take);
            // The cursor is the last row kept, not the extra row, so the next page starts right
            // after what this page returned.
            nextCursor = syncIdOf(rows[^1]).ToString();
        }

        return new McpPage<TDto>(
            rows.Select(map).ToList(),
            nextCursor);
    }
}
