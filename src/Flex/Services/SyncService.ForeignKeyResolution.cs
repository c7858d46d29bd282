using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service implementation for cloud synchronization.
/// </summary>
public partial class SyncService : ISyncService
{
    private async Task RetractFieldScopeRemindersAsync(
        HashSet<Guid> removed, int organizationId,
        CancellationToken cancellationToken)
    {
        // A reminder that fell out of this device's field scope is no longer ours:
        // the residual local row is deleted outright (no tombstone), with sync
        // field updates suppressed while it is removed.
        try
        {
            // Rows with local changes still waiting to be pushed are kept, so an unsent edit is
            // never discarded. An empty removed set matches nothing and returns early.
            var victims = await _context.ReminderTasks
                .Where(r => r.OrganizationId == organizationId
                            && removed.Contains(r.SyncId)
                            && !r.IsPendingSync)
                .ToListAsync(cancellationToken);
            if (victims.Count == 0) return;
            // The previous flag is restored in finally, so an outer suppression survives and a
            // failed save cannot leave suppression switched on.
            var prevSuppress = _context.SuppressSyncFieldUpdates;
            _context.SuppressSyncFieldUpdates = true;
            try
            {
                _context.ReminderTasks.RemoveRange(victims);
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.SuppressSyncFieldUpdates = prevSuppress;
            }
            _logger.LogInformation(
                "Field scope: retracted {Count} reminder(s) that left this device's scope",
                victims.Count);
        }
        catch (Exception ex)
        {
            // A failure is logged with the org id and swallowed, so sync continues with the
            // reminders left in place.
            _logger.LogWarning(ex,
                "Field scope: reminder retraction failed for org {OrgId}", organizationId);
        }
    }

    /// <summary>
    /// Directed catch-up: asks the server for the FK targets referenced by queued
    /// pending FK resolutions that have been attempted 2+ times, applies what
    /// arrives, drains the queue, and purges the non-array queue entries whose
    /// targets the server reports as not found.
    /// </summary>
    private async Task FetchMissingFkTargetsAsync(
        int organizationId,
        DeviceRegistrationInfo registration,
        string userEmail,
        Guid orgSyncId,
        CancellationToken cancellationToken)
    {
        // Any failure is logged and swallowed. Queue entries stay for the next cycle.
        try
        {
            // Rows blocked on FKs: classify each into (target table, real sync ids):
            //  - named single FK (TargetSyncId): only parseable, non-empty ids count.
            //  - array FK: the exact sync ids in the row's current column value
            //    that are not yet resolvable locally.
            var waiting = await _context.PendingFkResolutions
                .Where(p => p.Attempts >= 2)
                .OrderBy(p => p.Id)
                .Take(200) // bounded per round
                .ToListAsync(cancellationToken);
            // Only entries that have already failed resolution at least twice are fetched, at most
            // the 200 lowest Ids per call.
            if (waiting.Count == 0) return;

            // table -> sync ids the backlog actually references
            var wanted = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
            void Want(string table, Guid id)
            {
                if (!wanted.TryGetValue(table, out var set))
                    wanted[table] = set = new HashSet<Guid>();
                set.Add(id);
            }
            foreach (var p in waiting)
            {
                if (_arrayFkByFkCol.TryGetValue((p.TableName, p.FkColumn), out var arr))
                {
                    // Array FK: read the CURRENT column value and want exactly
                    // the unresolved items.
                    var (ok, hasValue, val) = await ReadRowColumnBySyncIdAsync(
                        p.TableName, arr.SyncIdCol, p.RowSyncId, cancellationToken);
                    // A missing row or a NULL column adds nothing to the request for that entry.
                    if (!ok || !hasValue) continue;
                    var members = ParseSyncIdArray(val?.ToString(), arr.IsCommaSeparated);
                    if (members.Count == 0) continue;
                    var resolved = await LookupLocalIdsBySyncIdsAsync(arr.TargetTable, members, cancellationToken);
                    foreach (var m in members)
                        if (!resolved.ContainsKey(m)) Want(arr.TargetTable, m);
                    continue;
                }
                // Single named FK: only parseable, non-empty values are real sync ids.
                if (Guid.TryParse(p.TargetSyncId, out var id) && id != Guid.Empty)
                    Want(p.TargetTable, id);
            }
            if (wanted.Count == 0) return;

            // Counts distinct ids per table, because each table's ids are held in a HashSet.
            var rawTotal = wanted.Sum(kv => kv.Value.Count);
            var request = new SyncFetchRequest
            {
                DeviceId = registration.DeviceId,
                UserEmail = userEmail,
                OrganizationSyncId = orgSyncId,
                Entities = wanted.ToDictionary(
                    kv => kv.Key, kv => kv.Value.ToList()),
            };

            _logger.LogInformation(
                "FK target fetch: requesting {Count} missing entities across {Tables} tables",
                rawTotal, wanted.Count);

            var apiUrl = SyncEndpoint.BaseUrl;
            // With no base URL configured, no request is sent and the queue is left as it is.
            if (string.IsNullOrEmpty(apiUrl)) return;
            var client = _httpClientFactory.CreateClient("SyncApi");
            // The exact token sent is kept so that the revocation check compares against it.
            var sentToken = CurrentApiToken(registration);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sentToken);
            var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(request, _jsonOptions),
                System.Text.Encoding.UTF8,
                "application/json");
            var httpResponse = await client.PostAsync(
                $"{apiUrl}/api/sync/fetch-entities", content, cancellationToken);

            // On any HTTP failure the queue is left untouched, and the same entries are picked up
            // next cycle.
            if (!httpResponse.IsSuccessStatusCode)
            {
                // 401 may mean device revocation; the helper decides from the body.
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
                    DetectDeviceRevocation(httpResponse.StatusCode,
                        await httpResponse.Content.ReadAsStringAsync(cancellationToken), sentToken))
                    return;
                _logger.LogWarning("FK target fetch HTTP {Status} (non-fatal, retrying next cycle)",
                    (int)httpResponse.StatusCode);
                return;
            }

            var responseBody = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            var fetchResponse = System.Text.Json.JsonSerializer.Deserialize<SyncFetchResponse>(
                responseBody, _jsonOptions);
            // A null body or Success == false also leaves the queue untouched.
            if (fetchResponse == null || !fetchResponse.Success)
            {
                _logger.LogWarning("FK target fetch unsuccessful: {Error}",
                    fetchResponse?.Error ?? "no response");
                return;
            }

            // Counts entities across all tables; a null Entities counts as 0.
            var received = fetchResponse.Entities?.Sum(kv => kv.Value.Count) ?? 0;
            int applied = 0;
            if (received > 0 && fetchResponse.Entities != null)
            {
                // Same pipeline as a pull: entities land locally, then the
                // pending FK queue is drained with remote resolution on.
                var claims = new List<(string TableName, SyncEntityData Entity)>();
                applied = (await ApplyPulledEntitiesAsync(
                    fetchResponse.Entities, organizationId, cancellationToken, claims)).Item1;

                // The drain runs only after the fetched rows are applied, so queue entries
                // pointing at them can now resolve. Passing null drains only what is already
                // queued.
                await DrainPendingFkResolutionsAsync(null, true, cancellationToken);
                _logger.LogInformation(
                    "FK target fetch: received {Received}, applied {Applied} — waiting FKs healed via queue drain",
                    received, applied);
            }

            // The server buckets requested ids that don't exist on its side into
            // NotFound. Tally for diagnostics and purge the now-known-unrecoverable
            // rows from the local queue, matched by (TargetTable, TargetSyncId).
            if (fetchResponse.NotFound != null && fetchResponse.NotFound.Count > 0)
            {
                // Matching here is exact and ordinal on both table name and sync-id text, unlike
                // the case-insensitive table keys in wanted. Guid.ToString() gives lowercase
                // hyphenated text, so a stored TargetSyncId is parsed and put in that same form
                // before matching.
                var notFoundEntries = new HashSet<(string Table, string SyncId)>(
                    fetchResponse.NotFound.SelectMany(kv => kv.Value.Select(g => (kv.Key, g.ToString()))));

                int removed = 0;

                // Array-FK rows are EXCLUDED from this purge: a NotFound for one
                // sync id must not erase the whole row's queue entry while the
                // array still carries other actionable ids. A non-array row whose
                // sync id is in NotFound is unrecoverable and is purged.
                foreach (var p in waiting)
                {
                    // Entries with Id 0 are skipped.
                    if (p.Id == 0) continue;
                    // Array-FK entries are kept even when some of their ids are in NotFound.
                    if (_arrayFkByFkCol.ContainsKey((p.TableName, p.FkColumn))) continue;
                    if (Guid.TryParse(p.TargetSyncId, out var nfId)
                        && notFoundEntries.Contains((p.TargetTable, nfId.ToString())))
                    {
                        _context.PendingFkResolutions.Remove(p);
                        removed++;
                    }
                }

                // All removals are saved together in one SaveChanges.
                if (removed > 0)
                    await _context.SaveChangesAsync(cancellationToken);

                // The log holds at most five table:id samples.
                _logger.LogWarning(
                    "FK target fetch: {NotFound} requested targets do not exist on the remote (orphaned references); removed {Removed} unresolvable queue entries. Sample: {Sample}",
                    fetchResponse.NotFound.Sum(kv => kv.Value.Count),
                    removed,
                    string.Join(", ", fetchResponse.NotFound.SelectMany(kv => kv.Value.Select(g => $"{kv.Key}:{g}")).Take(5)));
            }
        }
        catch (Exception ex)
        {
            // Non-fatal: the next round retries.
            _logger.LogWarning(ex, "FK target fetch failed (non-fatal; will retry next cycle)");
        }
    }

    /// <summary>
    /// Comprehensive FK resolution: scans ALL syncable tables for missing FK local IDs
    /// and resolves them from existing SyncId columns, including array FKs, then drains
    /// the collected misses through the pending FK queue.
    /// Pattern: {FK}_LocalId = COALESCE((SELECT Id FROM Target WHERE Target.SyncId = source.{FK}_SyncId LIMIT 1), source.{FK}_LocalId)
    /// </summary>
    public async Task ResolveAllForeignKeysAsync(CancellationToken cancellationToken = default)
    {
        // Only non-owned entity types implementing ISyncable that map to a table are scanned.
        // Names are compared case-insensitively.
        var tables = _context.Model.GetEntityTypes()
            .Where(t => !t.IsOwned() && typeof(ISyncable).IsAssignableFrom(t.ClrType))
            .Select(t => t.GetTableName())
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => t!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _logger.LogInformation(
            "Comprehensive FK resolution across {Count} syncable tables",
            tables.Count);

        var misses = new List<PendingFkResolution>();
        // Scalar FKs are resolved first, then array FKs, and the misses collected by both are
        // drained together with remote resolution on.
        await PostPullResolveAllFKsAsync(tables, cancellationToken, misses);
        await PostPullResolveArrayFKsAsync(tables, misses, cancellationToken);
        await DrainPendingFkResolutionsAsync(misses, true, cancellationToken);
    }

    /// <summary>
    /// Post-pull FK resolution: after all tables are pulled and committed,
    /// resolve LocalId FKs from pulled SyncId columns using SQL lookups.
    /// This handles the cross-table dependency problem where a FK references
    /// a row pulled from a different table in the same batch.
    ///
    /// Pattern for each FK: FkLocalId = COALESCE(
    ///   (SELECT TargetTable.Id FROM TargetTable WHERE TargetTable.SyncId = source.FkSyncId LIMIT 1),
    ///   source.FkLocalId)
    /// Only updates rows where the current FK is NULL or differs from the resolved value.
    /// </summary>
    private async Task PostPullResolveAllFKsAsync(HashSet<string> pulledTableNames, CancellationToken cancellationToken, List<PendingFkResolution>? misses = null)
    {
        // For each pulled table, use SQL to find FK values that don't match any existing
        // LocalId and attempt resolution from local SyncId columns.
        // We use raw SQL for efficiency and to handle cross-table lookups.

        // For each pulled table, check all columns ending with "SyncId"
        // and find corresponding FK columns (same name without "Sync").
        var totalResolved = 0;

        foreach (var tableName in pulledTableNames)
        {
            // Table names are pasted into quoted identifiers; a quote would break out of them.
            if (string.IsNullOrEmpty(tableName) || tableName.Contains('"')) continue;

            // Get all properties of this table to find FK patterns
            var columns = new List<string>();
            // The connection is opened only if it was closed, and closed only if this code opened
            // it, so a connection already held open by the context stays open.
            var conn = _context.Database.GetDbConnection();
            var wasOpen = conn.State == System.Data.ConnectionState.Open;
            if (!wasOpen) await conn.OpenAsync(cancellationToken);
            try
            {
                using var cmd = conn.CreateCommand();
                SetTableInfoCommand(cmd, tableName);
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    columns.Add(reader.GetString(1)); // column name at index 1
                }
            }
            finally { if (!wasOpen) await conn.CloseAsync(); }

            // Find FK columns: ColumnNames ending with "SyncId" that have a
            // corresponding LocalId pattern. E.g., "StrainSyncId" -> "StrainId"
            var syncIdColumns = columns.Where(c => c.EndsWith("SyncId") && c != "SyncId").ToList();

            foreach (var syncIdCol in syncIdColumns)
            {
                // Replace strips every "Sync" in the name, not just the suffix. For example,
                // "StrainSyncId" becomes "StrainId".
                var fkCol = syncIdCol.Replace("Sync", ""); // e.g., "StrainSyncId" -> "StrainId"
                if (!columns.Contains(fkCol)) continue; // Skip if no corresponding FK column

                // Determine target table from the SyncId column name
                string? targetTable;
                // A per-(table, column) override wins over the column-name-only mapping. This lets
                // the same SyncId column name point at different tables.
                if (!_pullTargetTableOverrides.TryGetValue((tableName, syncIdCol), out targetTable))
                {
                    if (!_pullSyncIdToTargetTable.TryGetValue(syncIdCol, out targetTable))
                    {
                        _logger.LogDebug("No target table mapping for {SyncIdCol} on {Table}, skipping", syncIdCol, tableName);
                        continue;
                    }
                }

                try
                {
                    // Resolve FK from SyncId using table-qualified subqueries to avoid
                    // circular reference and column-mapping issues.
                    var fkValue = $"COALESCE(\n" +
                        $"                                (SELECT t.\"Id\" FROM \"{targetTable}\" AS t\n" +
                        $"                                 WHERE t.\"SyncId\" = \"{tableName}\".\"{syncIdCol}\"\n" +
                        $"                                 LIMIT 1),\n" +
                        $"                                CASE WHEN \"{fkCol}\" = 0 THEN NULL ELSE \"{fkCol}\" END\n" +
                        $"                            )";

                    // IS DISTINCT FROM is the null-safe comparison. Only rows whose value would
                    // actually change are written, so the returned count is the number of FKs that
                    // really changed.
                    var sql = $"UPDATE \"{tableName}\"\n" +
                        $"                            SET \"{fkCol}\" = {fkValue}\n" +
                        $"                            WHERE \"{syncIdCol}\" IS NOT NULL\n" +
                        $"                              AND \"{syncIdCol}\" != '00000000-0000-0000-0000-000000000000'\n" +
                        $"                              AND \"{fkCol}\" IS DISTINCT FROM {fkValue}";

                    var resolved = await _context.Database.ExecuteSqlRawAsync(sql, cancellationToken);
                    if (resolved > 0)
                    {
                        totalResolved += resolved;
                    }

                    // Collect unresolved matches into the shared batch set
                    if (misses != null)
                    {
                        var muConn = _context.Database.GetDbConnection();
                        var muWasOpen = muConn.State == System.Data.ConnectionState.Open;
                        if (!muWasOpen) await muConn.OpenAsync(cancellationToken);
                        try
                        {
                            using var cmd2 = muConn.CreateCommand();
                            // Runs independently of the UPDATE above. A row is a miss only when no
                            // target row has its sync id. Rows without their own SyncId are
                            // skipped because the queue identifies rows by it.
                            cmd2.CommandText = $"SELECT \"SyncId\", \"{syncIdCol}\" FROM \"{tableName}\"\n                                    WHERE \"{syncIdCol}\" IS NOT NULL\n                                      AND \"{syncIdCol}\" != '00000000-0000-0000-0000-000000000000'\n                                      AND \"SyncId\" IS NOT NULL\n                                      AND NOT EXISTS (SELECT 1 FROM \"{targetTable}\" t WHERE t.\"SyncId\" = \"{tableName}\".\"{syncIdCol}\")";
                            using var reader2 = await cmd2.ExecuteReaderAsync(cancellationToken);
                            while (await reader2.ReadAsync(cancellationToken))
                            {
                                var rowSyncId = reader2.GetValue(0)?.ToString();
                                var targetSyncId = reader2.GetValue(1)?.ToString();
                                if (!string.IsNullOrEmpty(rowSyncId) && !string.IsNullOrEmpty(targetSyncId))
                                {
                                    // TargetSyncId keeps the column text as stored.
                                    misses.Add(new PendingFkResolution { TableName = tableName, RowSyncId = rowSyncId, FkColumn = fkCol, TargetTable = targetTable, TargetSyncId = targetSyncId });
                                }
                            }
                        }
                        finally
                        {
                            if (!muWasOpen) await muConn.CloseAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one FK column is logged, and the loop moves on to the next
                    // column and table.
                    _logger.LogWarning(ex, "Post-pull FK resolution failed for {Table}.{FK} via {SyncId}", tableName, fkCol, syncIdCol);
                }
            }
        }

        if (totalResolved > 0)
        {
            _logger.LogInformation(
                "Post-pull comprehensive FK resolution: {Total} FK values resolved",
                totalResolved);
        }

        if (misses != null && misses.Count > 0)
        {
            _logger.LogInformation(
                "Comprehensive FK resolution: {Count} FKs reference targets not present locally — queued for heal/fetch",
                misses.Count);
        }
    }

    /// <param name="raw">The stored column value: a JSON array (["guid"...]) or a comma-separated sync-id list.</param>
    /// <param name="isCommaSeparated">True for comma-separated columns; false for JSON arrays.</param>
    private static List<Guid> ParseSyncIdArray(string? raw, bool isCommaSeparated)
    {
        var result = new List<Guid>();
        // Null, empty and "[]" all give an empty list.
        if (string.IsNullOrEmpty(raw) || raw == "[]") return result;
        if (isCommaSeparated)
        {
            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Parts that do not parse are dropped. For example, "a, x ,b" with a and b valid
                // gives two ids.
                if (Guid.TryParse(part.Trim(), out var guid)) result.Add(guid);
            }
            return result;
        }
        // JSON array of strings, falling back to a JSON array of GUIDs
        try
        {
            // If the value is not an array of strings, this throws and the GUID-array attempt
            // below runs. If both fail, the result is empty.
            var jsonArray = JsonSerializer.Deserialize<List<string>>(raw);
            if (jsonArray != null)
            {
                foreach (var s in jsonArray)
                {
                    // Null or non-GUID elements are skipped.
                    if (Guid.TryParse(s, out var guid)) result.Add(guid);
                }
            }
        }
        catch
        {
            try
            {
                var guidArray = JsonSerializer.Deserialize<List<Guid>>(raw);
                if (guidArray != null) result.AddRange(guidArray);
            }
            catch { /* unparseable -> empty */ }
        }
        return result;
    }

    /// <summary>Serialize a resolved local-id array back to the target column format.</summary>
    private static string SerializeLocalIdArray(IReadOnlyCollection<int> ids, bool isCommaSeparated)
        => isCommaSeparated
            ? string.Join(",", ids)
            : JsonSerializer.Serialize(ids);
}
