/*
 * Serves an organization's API request log to an admin view as filtered, cursor-paged pages, plus
 * the list of the organization's keys for its filter. ListAsync narrows the log to one
 * organization, then applies each optional filter, orders by Id and pages on that Id. A second
 * query resolves key names for the page's rows only. The caller passes back each page's
 * NextAfterId as AfterId to fetch the next page in the same direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Settings;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>Read-side queries over <see cref="ApiRequestLog"/>, for the org admin activity view.</summary>
public interface IApiActivityService
{
    /// <summary>
    /// Returns at most the clamped limit of entries, with NextAfterId set only when more rows
    /// remain.
    /// </summary>
    Task<ApiActivityPage> ListAsync(int organizationId, ApiActivityQuery query, CancellationToken ct = default);

    /// <summary>Every key the organization has, revoked ones too — for the Key filter's options.</summary>
    Task<IReadOnlyList<ApiActivityKeyOption>> ListKeysAsync(int organizationId, CancellationToken ct = default);
}

public sealed class ApiActivityService : IApiActivityService
{
    public const int DefaultLimit = 50;
    public const int MaxLimit = 500;
    public const int MaxSearchLength = 200;

    private readonly ApplicationDbContext _db;

    public ApiActivityService(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Entries in the requested order. Takes <c>Limit + 1</c> rows so the caller can learn whether
    /// another page exists without a second count query.
    /// </summary>
    public async Task<ApiActivityPage> ListAsync(int organizationId, ApiActivityQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Out-of-range limits are pulled into bounds, so 0 becomes 1 and 1000 becomes 500.
        var limit = Math.Clamp(query.Limit, 1, MaxLimit);

        var rows = _db.ApiRequestLogs.AsNoTracking().Where(l => l.OrganizationId == organizationId);

        if (query.ApiKeyId is { } keyId)
        {
            rows = rows.Where(l => l.ApiKeyId == keyId);
        }
        if (query.FromUtc is { } from)
        {
            var fromUtc = AsUtc(from);
            rows = rows.Where(l => l.TimestampUtc >= fromUtc);
        }
        if (query.ToUtc is { } to)
        {
            var toUtc = AsUtc(to);
            rows = rows.Where(l => l.TimestampUtc < toUtc);
        }
        // Values outside 1 to 5 skip this filter. With 4, the bounds are 400 and 500, which keeps
        // codes 400 through 499.
        if (query.StatusClass is { } cls and >= 1 and <= 5)
        {
            var low = cls * 100;
            var high = low + 100;
            rows = rows.Where(l => l.StatusCode >= low && l.StatusCode < high);
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            if (term.Length > MaxSearchLength)
            {
                // A 250-character term keeps its first 200 characters.
                term = term[..MaxSearchLength];
            }
            // Both the term and each column are lowered, so the match ignores case. A row matches
            // if any one of the path, MCP method or MCP tool contains the term.
            term = term.ToLower();
            rows = rows.Where(l =>
                l.Path.ToLower().Contains(term) ||
                (l.McpMethod != null && l.McpMethod.ToLower().Contains(term)) ||
                (l.McpTool != null && l.McpTool.ToLower().Contains(term)));
        }
        if (query.AfterId is { } afterId)
        {
            // The comparison is strict, so the row whose Id is the cursor is not returned again.
            // Its direction follows NewestFirst, so a cursor is only valid with the same ordering
            // it came from.
            rows = query.NewestFirst ? rows.Where(l => l.Id < afterId) : rows.Where(l => l.Id > afterId);
        }

        rows = query.NewestFirst ? rows.OrderByDescending(l => l.Id) : rows.OrderBy(l => l.Id);

        // For example, with a limit of 50, up to 51 rows are read. If 51 come back, the extra row
        // is dropped and hasMore is true.
        var fetched = await rows.Take(limit + 1).ToListAsync(ct);
        var hasMore = fetched.Count > limit;
        if (hasMore)
        {
            fetched.RemoveAt(fetched.Count - 1);
        }

        // Key names resolved in one query rather than a join per row; the count is bounded by
        // the organization's key count, however many rows were fetched.
        var keyIds = fetched.Where(l => l.ApiKeyId.HasValue).Select(l => l.ApiKeyId!.Value).Distinct().ToList();
        // Lookups are limited to this organization's keys. A row whose key id has no match there
        // gets a null KeyName.
        Dictionary<int, string> keyNames = keyIds.Count == 0
            ? new Dictionary<int, string>()
            : await _db.ApiKeys.AsNoTracking()
                .Where(k => k.OrganizationId == organizationId && keyIds.Contains(k.Id))
                .ToDictionaryAsync(k => k.Id, k => k.Name, ct);

        return new ApiActivityPage
        {
            Items = fetched.Select(l => new ApiActivityEntry
            {
                Id = l.Id,
                TimestampUtc = DateTime.SpecifyKind(l.TimestampUtc, DateTimeKind.Utc),
                ApiKeyId = l.ApiKeyId,
                KeyName = l.ApiKeyId is { } k && keyNames.TryGetValue(k, out var name) ? name : null,
                KeyPrefix = l.KeyPrefix,
                Method = l.Method,
                Path = l.Path,
                McpMethod = l.McpMethod,
                McpTool = l.McpTool,
                StatusCode = l.StatusCode,
                AuthFailure = l.AuthFailure,
                DurationMs = l.DurationMs,
                RemoteIp = l.RemoteIp,
            }).ToList(),
            NextAfterId = hasMore && fetched.Count > 0 ? fetched[^1].Id : null,
        };
    }

    public async Task<IReadOnlyList<ApiActivityKeyOption>> ListKeysAsync(int organizationId, CancellationToken ct = default)
    {
        var keys = await _db.ApiKeys.AsNoTracking()
            .Where(k => k.OrganizationId == organizationId)
            .OrderByDescending(k => k.CreatedUtc)
            .Select(k => new { k.Id, k.Name, k.Prefix, k.RevokedUtc })
            .ToListAsync(ct);

        // A key counts as revoked whenever RevokedUtc is set. Keys come newest first by creation
        // time.
        return keys.Select(k => new ApiActivityKeyOption(k.Id, k.Name, k.Prefix, k.RevokedUtc.HasValue)).ToList();
    }

    /// <summary>
    /// Normalises a filter value to UTC before it reaches the query. Local values are converted
    /// rather than relabelled; unspecified values are taken as UTC.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
