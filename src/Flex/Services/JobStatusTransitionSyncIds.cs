using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Cross-device handling of which job statuses may enter which. <c>AllowedTransitionsJson</c> holds
/// local database Ids, which differ per device; <c>AllowedTransitionSyncIds</c> carries the same
/// set as sync Ids, which are stable everywhere.
/// </summary>
public static class JobStatusTransitionSyncIds
{
    /// <summary>
    /// Shared empty map, used when there are no local Ids to resolve.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Guid> EmptyMap = new Dictionary<int, Guid>();

    /// <summary>
    /// True when the payload is blank, an empty JSON array or <c>null</c>.
    /// </summary>
    public static bool IsEmptyList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // Whitespace around the literal is ignored. Any other content, even an array holding only
        // invalid Ids, counts as non-empty.
        var trimmed = value.Trim();
        return trimmed == "[]" || trimmed == "null";
    }

    /// <summary>
    /// Parses a transitions payload of local Ids. A JSON numeric array is accepted, and a
    /// comma-separated list is tolerated too. Only positive Ids are kept.
    /// </summary>
    public static List<int> ParseLocalIds(string? value)
    {
        var ids = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return ids;
        }

        var trimmed = value.Trim();
        if (trimmed.StartsWith('['))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<List<int>>(trimmed);
                if (parsed != null)
                {
                    // A JSON null literal deserializes to null and yields an empty list.
                    ids.AddRange(parsed.Where(i => i > 0));
                }

                return ids;
            }
            catch (JsonException)
            {
                // Not a numeric array after all — fall through to the comma-separated form.
            }
        }

        // Surrounding brackets are stripped, so a malformed array such as "[1, x, 2]" still gives
        // 1 and 2. Entries that are not numbers, or not above zero, are dropped.
        foreach (var raw in trimmed.Trim('[', ']')
                                   .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(raw, out var id) && id > 0)
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Wire format of a resolved set of sync Ids: a JSON array of GUID strings, or a
    /// comma-separated list when requested. Empty GUIDs are skipped; nothing left gives <c>null</c>.
    /// </summary>
    public static string? FormatSyncIds(IEnumerable<Guid> syncIds, bool commaSeparated = false)
    {
        // Empty GUIDs are filtered out here as well, so callers passing raw sequences never emit a
        // blank entry.
        var ids = syncIds.Where(g => g != Guid.Empty).ToList();
        if (ids.Count == 0)
        {
            return null;
        }

        return commaSeparated
            ? string.Join(",", ids)
            : JsonSerializer.Serialize(ids.Select(g => g.ToString()).ToList());
    }

    /// <summary>
    /// Pure derivation, for the one place that already has the rows in hand. Local Ids with no
    /// resolvable row are dropped rather than failing the whole derivation.
    /// </summary>
    public static string? Derive(string? allowedTransitionsJson, IReadOnlyDictionary<int, Guid> idToSyncId)
    {
        var localIds = ParseLocalIds(allowedTransitionsJson);
        if (localIds.Count == 0)
        {
            return null;
        }

        var syncIds = new List<Guid>();
        foreach (var localId in localIds)
        {
            // The sync Ids keep the order of the first occurrence and drop repeats. For example,
            // local [3,5,3] with 3→A and 5→B gives [A,B].
            if (idToSyncId.TryGetValue(localId, out var syncId) && syncId != Guid.Empty && !syncIds.Contains(syncId))
            {
                syncIds.Add(syncId);
            }
        }

        return FormatSyncIds(syncIds);
    }

    /// <summary>
    /// Recomputes the derived field on <paramref name="definition"/> in place and reports whether
    /// it changed. Local Ids are resolved against the definition's own organisation.
    /// </summary>
    public static async Task<bool> ApplyAsync(ApplicationDbContext context, JobStatusDefinition definition,
                                              CancellationToken cancellationToken = default)
    {
        var localIds = ParseLocalIds(definition.AllowedTransitionsJson);
        // A definition with no parsable local Ids skips the database round trip, and Derive then
        // returns null and clears the field.
        var map = localIds.Count == 0
            ? EmptyMap
            : await LoadSyncIdMapAsync(context, definition.OrganizationId, localIds, cancellationToken);

        var derived = Derive(definition.AllowedTransitionsJson, map);
        // An ordinal compare of the formatted strings means a re-derivation that yields the same
        // text leaves the row unmarked, so nothing needs saving.
        if (string.Equals(derived, definition.AllowedTransitionSyncIds, StringComparison.Ordinal))
        {
            return false;
        }

        definition.AllowedTransitionSyncIds = derived;
        return true;
    }

    /// <summary>
    /// Fills in the derived field for definitions that have transitions but no sync Ids yet, and
    /// returns how many were updated. Does nothing once every such row is complete.
    /// </summary>
    public static async Task<int> BackfillAsync(ApplicationDbContext context, CancellationToken cancellationToken = default)
    {
        // Query filters are ignored so the catch-up pass also reaches rows that the usual filters
        // would hide, in every organisation at once.
        var affected = await context.JobStatusDefinitions.IgnoreQueryFilters()
            .Where(s => s.AllowedTransitionsJson != null && s.AllowedTransitionsJson != ""
                        && (s.AllowedTransitionSyncIds == null || s.AllowedTransitionSyncIds == ""))
            .ToListAsync(cancellationToken);
        if (affected.Count == 0)
        {
            return 0;
        }

        var orgIds = affected.Select(c => c.OrganizationId).Distinct().ToList();
        var allStatuses = await context.JobStatusDefinitions.IgnoreQueryFilters()
            .Where(s => orgIds.Contains(s.OrganizationId))
            .Select(s => new { s.OrganizationId, s.Id, s.SyncId })
            .ToListAsync(cancellationToken);
        // Each organisation's Ids map to sync Ids. Grouping by Id again keeps the first row, so a
        // repeated Id cannot make ToDictionary throw.
        var bySync = allStatuses.GroupBy(s => s.OrganizationId)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<int, Guid>)g.GroupBy(s => s.Id).ToDictionary(x => x.Key, x => x.First().SyncId));

        var count = 0;
        foreach (var definition in affected)
        {
            var map = bySync.TryGetValue(definition.OrganizationId, out var m) ? m : EmptyMap;
            var derived = Derive(definition.AllowedTransitionsJson, map);
            // A definition whose local Ids all fail to resolve stays blank. The query will select
            // it again next run and will not count it as updated.
            if (derived == null)
            {
                continue;
            }

            definition.AllowedTransitionSyncIds = derived;
            count++;
        }

        // The database is saved only when something changed, so a run over rows that all stay
        // blank writes nothing.
        if (count > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
        }

        return count;
    }

    private static async Task<IReadOnlyDictionary<int, Guid>> LoadSyncIdMapAsync(ApplicationDbContext context,
                                                                                  int organizationId, List<int> ids,
                                                                                  CancellationToken cancellationToken)
    {
        var rows = await context.JobStatusDefinitions.IgnoreQueryFilters()
            .Where(s => s.OrganizationId == organizationId && ids.Contains(s.Id))
            .Select(s => new { s.Id, s.SyncId })
            .ToListAsync(cancellationToken);
        // This is grouped by Id for the same reason as in the backfill: a duplicate row yields the
        // first SyncId instead of an exception.
        return rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().SyncId);
    }
}
