/*
 * Keeps the foreign-key columns of locally pulled rows pointing at local ids by working a stored
 * queue of entries, each naming a row by SyncId, an FK column, and a target table plus target
 * SyncId. ResolveAllForeignKeysAsync collects fresh misses from the scalar and array post-pull
 * passes and hands them to DrainPendingFkResolutionsAsync. That method merges them with stored
 * entries, rewrites resolvable columns with raw UPDATE statements and bumps Attempts on the rest.
 * FetchMissingFkTargetsAsync takes entries that failed at least twice, asks the sync server's
 * fetch-entities endpoint for their targets, applies the reply, drains the whole queue again and
 * deletes scalar entries the server reports as not found. Array FK columns go through
 * ResolveArrayFkRowAsync and LookupLocalIdsBySyncIdsAsync, which borrow the context's DbConnection
 * and open and close it only when it was closed on entry.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class SyncService : ISyncService
    {
        /// <summary>
        /// Drains the pending FK-resolution queue: new misses are merged with (optionally) the persisted
        /// queue, each entry is resolved to a local id and written into its FK column. Entries that
        /// cannot be resolved yet are persisted for a later attempt; entries that can never resolve are
        /// removed.
        /// </summary>
        private async Task DrainPendingFkResolutionsAsync(
            IReadOnlyCollection<PendingFkResolution>? newMisses, bool includePersistedQueue,
            CancellationToken cancellationToken)
        {
            // With only new misses wanted and none given there is nothing to do, so the method
            // returns before any database query.
            if (!includePersistedQueue && (newMisses == null || newMisses.Count == 0))
                return;

            List<PendingFkResolution> persisted;
            // With the full queue, every stored entry is loaded and becomes work. Otherwise only
            // stored entries for the same rows are loaded, purely so that new misses duplicating
            // them can be skipped; those stored entries are not worked in this call.
            if (includePersistedQueue)
            {
                persisted = await _context.PendingFkResolutions.ToListAsync(cancellationToken);
            }
            else
            {
                var missRowIds = newMisses!.Select(m => m.RowSyncId).Distinct().ToList();
                persisted = await _context.PendingFkResolutions
                    .Where(p => missRowIds.Contains(p.RowSyncId))
                    .ToListAsync(cancellationToken);
            }

            // The key is (table, row SyncId, FK column) with the default tuple comparer, so
            // matching is case-sensitive on all three parts.
            var byKey = new Dictionary<(string, string, string), PendingFkResolution>();
            foreach (var existing in persisted)
                byKey[(existing.TableName, existing.RowSyncId, existing.FkColumn)] = existing;

            var now = DateTime.UtcNow;
            var work = includePersistedQueue
                ? new List<PendingFkResolution>(persisted)
                : new List<PendingFkResolution>();

            if (newMisses != null)
            {
                foreach (var miss in newMisses)
                {
                    var key = (miss.TableName, miss.RowSyncId, miss.FkColumn);
                    // A miss whose key is already stored, or that repeats an earlier miss in the
                    // same batch, is skipped, so one row/column pair is never queued twice. For
                    // example, with includePersistedQueue false, a miss matching a stored entry is
                    // neither worked nor added in this call.
                    if (byKey.ContainsKey(key))
                        continue;
                    // FirstSeenUtc is set only here, when an entry first enters the queue; later
                    // attempts update LastTryUtc alone.
                    miss.FirstSeenUtc = now;
                    miss.LastTryUtc = now;
                    byKey[key] = miss;
                    work.Add(miss);
                }
            }

            int resolved = 0;
            int stillPending = 0;

            foreach (var entry in work)
            {
                // An Id of 0 marks an entry not yet stored. Such an entry is added to the context
                // only if it stays pending, so resolved or dropped new entries leave no queue row.
                bool isPersisted = entry.Id != 0;

                // Table and FK column names are interpolated into SQL below, so an entry failing
                // IsSafeIdentifier, or naming a column GetTableColumnsAsync does not report, is
                // dropped instead of retried.
                bool unhealable = !IsSafeIdentifier(entry.TableName) || !IsSafeIdentifier(entry.FkColumn)
                    || !(await GetTableColumnsAsync(entry.TableName, cancellationToken)).Contains(entry.FkColumn);
                if (unhealable)
                {
                    _logger.LogError("Pull FK heal: dropping unhealable entry {Table}.{FkColumn} (row {RowSyncId} → {TargetTable} {TargetSyncId}) — no such column; FK-column derivation is wrong for this table",
                        entry.TableName, entry.FkColumn, entry.RowSyncId, entry.TargetTable, entry.TargetSyncId);
                    if (isPersisted)
                        _context.PendingFkResolutions.Remove(entry);
                    continue;
                }

                // _arrayFkByFkCol maps (table, FK column) to (SyncId array column, target table,
                // comma-separated flag), matching the argument order of ResolveArrayFkRowAsync.
                if (_arrayFkByFkCol.TryGetValue((entry.TableName, entry.FkColumn), out var arrayFk))
                {
                    if (await ResolveArrayFkRowAsync(entry.TableName, entry.RowSyncId, arrayFk.Item1, entry.FkColumn, arrayFk.Item2, arrayFk.Item3, cancellationToken))
                    {
                        if (isPersisted)
                            _context.PendingFkResolutions.Remove(entry);
                        resolved++;
                    }
                    else
                    {
                        // A partly resolved array row counts as pending; its column keeps the
                        // partial id list ResolveArrayFkRowAsync wrote, and the whole row is
                        // retried later.
                        entry.Attempts++;
                        entry.LastTryUtc = now;
                        if (!isPersisted)
                            _context.PendingFkResolutions.Add(entry);
                        stillPending++;
                    }
                    continue;
                }

                // The stored TargetSyncId is the default. When the row has a SyncId column for
                // this FK, from the override map or DeriveSyncIdColumnForFk, the row's current
                // value is used instead, so a parent changed by a later pull is followed.
                string targetSyncId = entry.TargetSyncId;
                string? syncIdCol = _pullSyncIdColumnByFkOverrides.TryGetValue((entry.TableName, entry.FkColumn), out var overrideCol)
                    ? overrideCol
                    : DeriveSyncIdColumnForFk(entry.FkColumn);

                if (syncIdCol != null && (await GetTableColumnsAsync(entry.TableName, cancellationToken)).Contains(syncIdCol))
                {
                    var (found, hasValue, value) = await ReadRowColumnBySyncIdAsync(entry.TableName, syncIdCol, entry.RowSyncId, cancellationToken);
                    // The row itself is not present locally yet, so the entry waits without any
                    // lookup of the target.
                    if (!found)
                    {
                        entry.Attempts++;
                        entry.LastTryUtc = now;
                        if (!isPersisted)
                            _context.PendingFkResolutions.Add(entry);
                        stillPending++;
                        continue;
                    }

                    if (!hasValue || !TryParseSyncId(value, out var parentSyncId))
                    {
                        // The row no longer references a parent: nothing left to heal.
                        if (isPersisted)
                            _context.PendingFkResolutions.Remove(entry);
                        // A removed entry here is counted neither as resolved nor as pending, so
                        // it does not appear in the summary log.
                        continue;
                    }

                    // TargetSyncId is rewritten only when it differs ignoring case. Guid.ToString
                    // gives lowercase text, so an uppercase stored form of the same Guid is left
                    // as is. For stored entries the change is written by the SaveChangesAsync
                    // below.
                    targetSyncId = parentSyncId.ToString();
                    if (!string.Equals(targetSyncId, entry.TargetSyncId, StringComparison.OrdinalIgnoreCase))
                        entry.TargetSyncId = targetSyncId;
                }

                // A null local id means the target row has not arrived yet, and the entry goes
                // back to waiting.
                var localId = await LookupLocalIdBySyncIdAsync(entry.TargetTable, targetSyncId, cancellationToken);
                if (localId != null)
                {
                    // Only the checked identifiers are interpolated. The id and row SyncId go in
                    // as {0} and {1} parameters of ExecuteSqlRawAsync. The UPDATE runs at once,
                    // independent of the SaveChangesAsync at the end.
                    var sql = $"UPDATE \"{entry.TableName}\" SET \"{entry.FkColumn}\" = {{0}} WHERE \"SyncId\" = {{1}}";
                    await _context.Database.ExecuteSqlRawAsync(sql, new object[] { localId, entry.RowSyncId }, cancellationToken);
                    if (isPersisted)
                        _context.PendingFkResolutions.Remove(entry);
                    resolved++;
                }
                else
                {
                    entry.Attempts++;
                    entry.LastTryUtc = now;
                    if (!isPersisted)
                        _context.PendingFkResolutions.Add(entry);
                    stillPending++;
                }
            }

            // Queue additions, removals and Attempts changes are saved once for the whole batch.
            // An exception thrown inside the loop skips this save, while the UPDATEs already run
            // stay applied.
            if (_context.ChangeTracker.HasChanges())
                await _context.SaveChangesAsync(cancellationToken);

            if (resolved > 0 || stillPending > 0)
                _logger.LogInformation("Pull FK heal: {Resolved} resolved, {Pending} still waiting (queue drain)", resolved, stillPending);
        }

        /// <summary>
        /// Rewrites an array FK column of one row from its SyncId array column. Returns true only when
        /// every referenced SyncId was mapped to a local id (an empty array counts as resolved).
        /// </summary>
        private async Task<bool> ResolveArrayFkRowAsync(
            string table, string rowSyncId, string syncIdsCol, string fkIdsCol, string targetTable,
            bool isCommaSeparated, CancellationToken cancellationToken)
        {
            // Any identifier failing IsSafeIdentifier returns false, which the drain treats as
            // still pending and retries.
            if (!IsSafeIdentifier(table) || !IsSafeIdentifier(syncIdsCol) || !IsSafeIdentifier(fkIdsCol) || !IsSafeIdentifier(targetTable))
                return false;

            var conn = _context.Database.GetDbConnection();
            // The connection belongs to the context. Recording whether it was open lets the
            // finally block close it only when this method opened it, so a caller's open
            // connection stays open.
            bool wasOpen = conn.State == ConnectionState.Open;
            if (!wasOpen)
                await conn.OpenAsync(cancellationToken);

            try
            {
                string? rawSyncIds;
                using (var read = conn.CreateCommand())
                {
                    read.CommandText = $"SELECT \"{syncIdsCol}\" FROM \"{table}\" WHERE \"SyncId\" = $sid LIMIT 1";
                    var param = read.CreateParameter();
                    param.ParameterName = "$sid";
                    param.Value = rowSyncId;
                    read.Parameters.Add(param);
                    var scalar = await read.ExecuteScalarAsync(cancellationToken);
                    // A missing row, SQL NULL or DBNull all become null before parsing.
                    rawSyncIds = scalar == null || scalar == DBNull.Value ? null : scalar.ToString();
                }

                var members = ParseSyncIdArray(rawSyncIds, isCommaSeparated);
                // An empty or absent array counts as resolved without any write, so the drain
                // removes the entry.
                if (members.Count == 0)
                    return true;

                var map = await LookupLocalIdsBySyncIdsAsync(targetTable, members, cancellationToken);
                // Member order is kept and unmapped members are dropped. For example, members [g1,
                // g2, g3] with only g1 and g3 mapped give [id1, id3]. That list is written, and
                // the method returns false because 2 is not 3.
                var localIds = members.Where(map.ContainsKey).Select(g => map[g]).ToList();

                // With no member mapped the column is left untouched rather than overwritten with
                // an empty list.
                if (localIds.Count > 0)
                {
                    var sql = $"UPDATE \"{table}\" SET \"{fkIdsCol}\" = {{0}} WHERE \"SyncId\" = {{1}}";
                    await _context.Database.ExecuteSqlRawAsync(sql,
                        new object[] { SerializeLocalIdArray(localIds, isCommaSeparated), rowSyncId }, cancellationToken);
                }

                return localIds.Count == members.Count;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Array FK heal failed for {Table}.{Col} row {Row}", table, fkIdsCol, rowSyncId);
                return false;
            }
            finally
            {
                if (!wasOpen)
                    await conn.CloseAsync();
            }
        }

        /// <summary>
        /// Maps SyncIds of <paramref name="targetTable"/> to local ids in batches of 400. SyncIds
        /// without a local row are absent from the result; a failed lookup returns what was found so far.
        /// </summary>
        private async Task<Dictionary<Guid, int>> LookupLocalIdsBySyncIdsAsync(
            string targetTable, IEnumerable<Guid> syncIds, CancellationToken cancellationToken)
        {
            var result = new Dictionary<Guid, int>();
            if (!IsSafeIdentifier(targetTable))
                return result;

            // Distinct lets duplicate SyncIds share one parameter. An empty list returns before
            // the connection is touched.
            var list = syncIds.Distinct().ToList();
            if (list.Count == 0)
                return result;

            // Each statement carries at most 400 parameters. For example, 1,000 ids run as batches
            // of 400, 400 and 200.
            const int batchSize = 400;

            var conn = _context.Database.GetDbConnection();
            bool wasOpen = conn.State == ConnectionState.Open;
            if (!wasOpen)
                await conn.OpenAsync(cancellationToken);

            try
            {
                for (int offset = 0; offset < list.Count; offset += batchSize)
                {
                    int count = Math.Min(batchSize, list.Count - offset);
                    using var cmd = conn.CreateCommand();
                    var names = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Names restart at $p0 in every batch because each batch builds a fresh
                        // command.
                        names[i] = "$p" + i;
                        var param = cmd.CreateParameter();
                        param.ParameterName = names[i];
                        // SyncIds are bound as Guid.ToString text, lowercase with hyphens, so a
                        // row matches only if its stored SyncId text equals that form.
                        param.Value = list[offset + i].ToString();
                        cmd.Parameters.Add(param);
                    }
                    cmd.CommandText = $"SELECT \"Id\", \"SyncId\" FROM \"{targetTable}\" WHERE \"SyncId\" IN ({string.Join(",", names)})";

                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // Both columns are read as objects and parsed from text, so rows whose Id
                        // or SyncId does not parse are skipped instead of throwing.
                        var idValue = reader.GetValue(0);
                        var syncIdText = reader.GetValue(1)?.ToString();
                        if (syncIdText != null && Guid.TryParse(syncIdText, out var syncId)
                            && idValue != null && idValue != DBNull.Value
                            && int.TryParse(idValue.ToString(), out var localId))
                        {
                            result[syncId] = localId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the remaining batches; ids mapped in earlier batches are still
                // returned.
                _logger.LogWarning(ex, "Batch SyncId→Id lookup failed for {Table}", targetTable);
            }
            finally
            {
                if (!wasOpen)
                    await conn.CloseAsync();
            }

            return result;
        }

        /// <summary>
        /// Asks the server for FK targets that stayed missing over repeated drain attempts, applies the
        /// returned entities and drains the queue again. Targets the server reports as not found are
        /// removed from the queue. Failures are non-fatal and retried next cycle.
        /// </summary>
        private async Task FetchMissingFkTargetsAsync(
            int organizationId, DeviceRegistrationInfo registration, string userEmail, Guid orgSyncId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only entries that have failed at least twice are considered, oldest Id first and
                // at most 200 per call; the rest wait for later cycles.
                var waiting = await _context.PendingFkResolutions
                    .Where(p => p.Attempts >= 2)
                    .OrderBy(p => p.Id)
                    .Take(200)
                    .ToListAsync(cancellationToken);
                if (waiting.Count == 0)
                    return;

                // Requested SyncIds are grouped by table name ignoring case, and each set drops
                // duplicates across entries.
                var wanted = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);

                void Want(string table, Guid syncId)
                {
                    if (!wanted.TryGetValue(table, out var set))
                    {
                        set = new HashSet<Guid>();
                        wanted[table] = set;
                    }
                    set.Add(syncId);
                }

                foreach (var entry in waiting)
                {
                    // For an array entry the row's current SyncId array is re-read, and only
                    // members with no local row in the target table are requested.
                    if (_arrayFkByFkCol.TryGetValue((entry.TableName, entry.FkColumn), out var arrayFk))
                    {
                        var (found, hasValue, value) = await ReadRowColumnBySyncIdAsync(entry.TableName, arrayFk.Item1, entry.RowSyncId, cancellationToken);
                        if (!found || !hasValue)
                            continue;

                        var members = ParseSyncIdArray(value?.ToString(), arrayFk.Item3);
                        if (members.Count == 0)
                            continue;

                        var known = await LookupLocalIdsBySyncIdsAsync(arrayFk.Item2, members, cancellationToken);
                        foreach (var member in members)
                        {
                            if (!known.ContainsKey(member))
                                Want(arrayFk.Item2, member);
                        }
                        continue;
                    }

                    // A scalar entry requests its stored TargetSyncId, not a value re-read from
                    // the row as the drain does. Text that does not parse as a Guid is not
                    // requested.
                    if (Guid.TryParse(entry.TargetSyncId, out var targetSyncId) && targetSyncId != Guid.Empty)
                        Want(entry.TargetTable, targetSyncId);
                }

                if (wanted.Count == 0)
                    return;

                var request = new SyncFetchRequest
                {
                    DeviceId = registration.DeviceId,
                    UserEmail = userEmail,
                    OrganizationSyncId = orgSyncId,
                    Entities = wanted.ToDictionary(kv => kv.Key, kv => kv.Value.ToList())
                };

                int requestedCount = wanted.Sum(kv => kv.Value.Count);
                _logger.LogInformation("FK target fetch: requesting {Count} missing entities across {Tables} tables", requestedCount, wanted.Count);

                // When no base URL is configured the method returns after logging the count,
                // without contacting the server.
                var baseUrl = SyncEndpoint.BaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                    return;

                var client = _httpClientFactory.CreateClient("SyncApi");
                // The bearer token from the registration is set on the named client's default
                // headers before the POST.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", registration.ApiToken);
                var content = new StringContent(JsonSerializer.Serialize(request, _jsonOptions), Encoding.UTF8, "application/json");

                var httpResponse = await client.PostAsync(baseUrl + "/api/sync/fetch-entities", content, cancellationToken);
                string body;
                // On 401 the body goes to DetectDeviceRevocation; if that returns true the method
                // returns quietly. Every other failure status is logged and retried next cycle.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var status = httpResponse.StatusCode;
                        body = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                        if (DetectDeviceRevocation(status, body))
                            return;
                    }

                    _logger.LogWarning("FK target fetch HTTP {Status} (non-fatal, retrying next cycle)", (int)httpResponse.StatusCode);
                    return;
                }

                body = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                // Malformed JSON throws here and is handled by the outer catch.
                var fetchResponse = JsonSerializer.Deserialize<SyncFetchResponse>(body, _jsonOptions);
                if (fetchResponse == null || !fetchResponse.Success)
                {
                    _logger.LogWarning("FK target fetch unsuccessful: {Error}", fetchResponse?.Error ?? "no response");
                    return;
                }

                int received = fetchResponse.Entities?.Sum(kv => kv.Value.Count) ?? 0;
                if (received > 0 && fetchResponse.Entities != null)
                {
                    var rejected = new List<(string, SyncEntityData)>();
                    // Item1 of the apply result is the count logged as applied.
                    int applied = (await ApplyPulledEntitiesAsync(fetchResponse.Entities, organizationId, cancellationToken, rejected)).Item1;
                    // The drain covers the whole queue, not just the 200 entries selected above,
                    // so any entry whose target just arrived can resolve.
                    await DrainPendingFkResolutionsAsync(null, true, cancellationToken);
                    _logger.LogInformation("FK target fetch: received {Received}, applied {Applied} — waiting FKs healed via queue drain", received, applied);
                }

                if (fetchResponse.NotFound != null && fetchResponse.NotFound.Count > 0)
                {
                    var notFound = new HashSet<(string, string)>(
                        fetchResponse.NotFound.SelectMany(kv => kv.Value.Select(g => (kv.Key, g.ToString()))));

                    int removed = 0;
                    foreach (var entry in waiting)
                    {
                        // Only persisted scalar entries whose (table, parsed SyncId) pair was
                        // reported missing are removed. Array entries stay queued because one
                        // missing member does not tell us about the others. The table match here
                        // is case-sensitive, unlike the request dictionary.
                        if (entry.Id != 0
                            && !_arrayFkByFkCol.ContainsKey((entry.TableName, entry.FkColumn))
                            && Guid.TryParse(entry.TargetSyncId, out var nfId)
                            && notFound.Contains((entry.TargetTable, nfId.ToString())))
                        {
                            _context.PendingFkResolutions.Remove(entry);
                            removed++;
                        }
                    }

                    // Saving happens only when an entry was removed; the log below is written
                    // either way.
                    if (removed > 0)
                        await _context.SaveChangesAsync(cancellationToken);

                    // The sample lists at most five table:SyncId pairs from the server's not-found
                    // report.
                    _logger.LogWarning("FK target fetch: {NotFound} requested targets do not exist on the remote (orphaned references); removed {Removed} unresolvable queue entries. Sample: {Sample}",
                        fetchResponse.NotFound.Sum(kv => kv.Value.Count),
                        removed,
                        string.Join(", ", fetchResponse.NotFound.SelectMany(kv => kv.Value.Select(g => $"{kv.Key}:{g}")).Take(5)));
                }
            }
            catch (Exception ex)
            {
                // HTTP, JSON, apply and drain failures all end here as a warning. The queue keeps
                // whatever was not yet saved for the next cycle.
                _logger.LogWarning(ex, "FK target fetch failed (non-fatal; will retry next cycle)");
            }
        }

        /// <summary>
        /// Resolves scalar and array FKs across every syncable table and drains the whole queue.
        /// </summary>
        public async Task ResolveAllForeignKeysAsync(CancellationToken cancellationToken = default)
        {
            // Tables come from the EF model: non-owned entity types whose CLR type implements
            // ISyncable and that have a table name, deduplicated ignoring case.
            var tables = _context.Model.GetEntityTypes()
                .Where(t => !t.IsOwned() && typeof(ISyncable).IsAssignableFrom(t.ClrType))
                .Select(t => t.GetTableName())
                .Where(t => !string.IsNullOrEmpty(t))
                .Select(t => t!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            _logger.LogInformation("Comprehensive FK resolution across {Count} syncable tables", tables.Count);

            var misses = new List<PendingFkResolution>();
            // The scalar and array passes both append to the same miss list. The drain then merges
            // it with the stored queue, so misses already stored are not added twice.
            await PostPullResolveAllFKsAsync(tables, cancellationToken, misses);
            await PostPullResolveArrayFKsAsync(tables, misses, cancellationToken);
            await DrainPendingFkResolutionsAsync(misses, true, cancellationToken);
        }
    }
}
