/*
 * Maps server SyncIds to local row ids for the pull sync, and later repairs foreign keys that
 * could not be mapped when rows arrived. Incoming rows have their "...SyncId" keys turned into
 * local FK values from a shared per-table cache (table name → SyncId → local Id). That cache is
 * filled either by a full-table seed or by a scoped seed built from the SyncIds a batch
 * references. References that miss the cache become PendingFkResolution entries, which the drain
 * retries against the database, writing the FK with a raw UPDATE and storing still-unresolved
 * entries through the EF context. Each ADO.NET helper opens the context's connection only when it
 * is closed, and quotes a table or column name into SQL only after that name passes the identifier
 * pattern check.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Sync service for incremental data synchronization.
/// Handles syncing entities that support SyncId/LastUpdated pattern.
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Loads every SyncId→Id pair of one table into a fresh dictionary that replaces any earlier
    /// cache entry for that table. With isStringId the Id is kept as its text; otherwise an Id that
    /// parses as an int is stored as int (42 → 42), else one that parses as a Guid as Guid, and one
    /// that is neither is left out. Rows whose SyncId text is not a Guid are skipped.
    /// </summary>
    private async Task SeedSyncIdCacheAsync(
        Dictionary<string, Dictionary<Guid, object>> cache,
        string tableName,
        bool isStringId,
        CancellationToken cancellationToken)
    {
        // Raw ADO.NET over the context's shared connection, like the other raw
        // pull-sync queries in this service.
        var syncIdLookup = new Dictionary<Guid, object>();
        // A name that fails the identifier pattern never reaches the SQL; the table still gets an
        // empty entry, so lookups against it simply miss.
        if (!IsSafeIdentifier(tableName))
        {
            cache[tableName] = syncIdLookup;
            return;
        }
        var conn = _context.Database.GetDbConnection();
        // Only a connection opened here is closed in the finally, so a connection the caller or EF
        // already has open stays open.
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            // A query failure is logged and not rethrown: the table is still cached below with
            // whatever rows were read before the failure, possibly none.
            try
            {
                using var cmd = conn.CreateCommand();
                // The table name is concatenated only after the pattern check above; rows with no
                // SyncId are filtered out in SQL.
                cmd.CommandText = "SELECT \"Id\", \"SyncId\" FROM \"" + tableName + "\" WHERE \"SyncId\" IS NOT NULL AND \"SyncId\" != '00000000-0000-0000-0000-000000000000'";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var syncIdStr = reader.GetValue(1)?.ToString();
                    if (syncIdStr != null && Guid.TryParse(syncIdStr, out var syncId))
                    {
                        if (isStringId)
                        {
                            var idStr = reader.GetValue(0)?.ToString();
                            if (idStr != null)
                                syncIdLookup[syncId] = idStr;
                        }
                        else
                        {
                            var idVal = reader.GetValue(0);
                            if (idVal != null && idVal != DBNull.Value)
                            {
                                // Int is tried first, so a numeric Id never becomes a Guid; if a
                                // SyncId appears twice, the later row overwrites the earlier one.
                                if (int.TryParse(idVal.ToString(), out var intVal))
                                    syncIdLookup[syncId] = intVal;
                                else if (Guid.TryParse(idVal.ToString(), out var guidVal))
                                    syncIdLookup[syncId] = guidVal;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to seed SyncId cache for {Table}", tableName);
            }
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }

        // Assigned after the connection has been closed again, whether or not the query succeeded.
        cache[tableName] = syncIdLookup;
    }

    // Walks every "<Entity>SyncId" key on an incoming server row, resolves the
    // companion "<Entity>Id" local FK from the shared syncIdCache and writes it
    // onto the row.
    //
    // Resolution runs for EVERY SyncId property, not just ones whose local FK
    // is 0, so an existing local FK is overwritten with the SyncId-resolved
    // local id: the server's FK, carried by SyncId, is the source of truth.
    // Unresolvable SyncIds are recorded as misses for the queue drain below.
    private void PreResolveForeignKeysInData(
        Dictionary<string, object> data,
        string? tableName,
        Guid rowSyncId,
        Dictionary<string, Dictionary<Guid, object>> syncIdCache,
        int localOrgId,
        List<PendingFkResolution>? misses = null)
    {
        // The row's organization is always forced to the local org id, whatever the server sent,
        // before any FK is resolved.
        data["organizationId"] = localOrgId;

        // The keys are copied with ToList because the loop writes into data; the row's own
        // "syncId" key is excluded, so only reference keys like "customerSyncId" are walked.
        foreach (var key in data.Keys.Where(k =>
                     k.EndsWith("SyncId", StringComparison.OrdinalIgnoreCase) &&
                     !k.Equals("syncId", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Null, non-Guid or empty-Guid values are not treated as references and are skipped
            // without a miss entry.
            if (!TryParseSyncId(data.GetValueOrDefault(key), out var syncId))
                continue;

            // A key with no known target table is not a mapped reference and is left untouched.
            var targetTable = ResolveTargetTableForSyncIdKey(tableName, key);
            if (targetTable == null) continue;

            // Overrides are keyed by the capitalised key, e.g. "customerSyncId" →
            // "CustomerSyncId".
            var companion = char.ToUpper(key[0]) + key[1..];
            string fkCol;
            if (tableName != null && _pullFkColumnOverrides.TryGetValue((tableName, companion), out var ovFk)) fkCol = ovFk;
            else
            {
                // The default derivation strips "Sync" case-insensitively: "customerSyncId" →
                // "customerId" → fkCol "CustomerId". Replace removes every occurrence of "Sync",
                // not only the last one.
                var entity = key.Replace("Sync", "", StringComparison.OrdinalIgnoreCase);
                fkCol = char.ToUpper(entity[0]) + entity[1..];
            }
            // The resolved value is written under the camel-cased form of the column, e.g.
            // "CustomerId" → "customerId".
            var camelEntity = char.ToLower(fkCol[0]) + fkCol[1..];

            // On a cache hit the local FK overwrites data. On a miss the existing value stays, and
            // an entry is queued only when a miss list, a source table and a non-empty row SyncId
            // are all present, since the drain needs them to find the row again.
            if (syncIdCache.TryGetValue(targetTable, out var lookup) && lookup.TryGetValue(syncId, out var localFk))
                data[camelEntity] = localFk;
            else if (misses != null && tableName != null && rowSyncId != Guid.Empty)
                misses.Add(new PendingFkResolution
                {
                    TableName = tableName,
                    RowSyncId = rowSyncId.ToString(),
                    FkColumn = fkCol,
                    TargetTable = targetTable,
                    TargetSyncId = syncId.ToString()
                });
        }
    }

    /// <summary>
    /// Reads a raw value as it comes from deserialized JSON or a plain object: a string JsonElement
    /// is read with GetString (without quotes), any other element by its raw text, and everything
    /// else through ToString. Returns false for null, empty text, non-Guid text and Guid.Empty.
    /// </summary>
    private static bool TryParseSyncId(object? raw, out Guid syncId)
    {
        syncId = Guid.Empty;
        if (raw == null) return false;
        var s = raw is JsonElement je
            ? (je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString())
            : raw.ToString();
        return !string.IsNullOrEmpty(s) && Guid.TryParse(s, out syncId) && syncId != Guid.Empty;
    }

    /// <summary>
    /// A per-source-table override wins over the global map, so the same key can point at different
    /// tables from different sources. Returns null when neither map knows the capitalised key.
    /// </summary>
    private string? ResolveTargetTableForSyncIdKey(string? sourceTable, string syncIdKey)
    {
        var companion = char.ToUpper(syncIdKey[0]) + syncIdKey[1..];
        if (sourceTable != null && _pullTargetTableOverrides.TryGetValue((sourceTable, companion), out var ov))
            return ov;
        return _pullSyncIdToTargetTable.TryGetValue(companion, out var t) ? t : null;
    }

    // Walk a whole inbound batch ONCE and collect, per target table, the
    // distinct SyncIds any row references. One seed per referenced table then
    // warms the shared cache for the entire batch.
    private Dictionary<string, HashSet<Guid>> CollectReferencedSyncIdsByTarget(
        IEnumerable<SyncEntityData> batch, string? sourceTable)
    {
        // Target names compare case-insensitively, so "Customers" and "customers" share one set.
        // The HashSet drops repeated SyncIds, so 50 rows pointing at one customer yield a single
        // id.
        var byTarget = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        foreach (var incoming in batch)
        {
            if (incoming.Data == null) continue;
            foreach (var kv in incoming.Data)
            {
                if (kv.Key.Equals("syncId", StringComparison.OrdinalIgnoreCase)) continue;
                if (!kv.Key.EndsWith("SyncId", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TryParseSyncId(kv.Value, out var syncId)) continue;
                var targetTable = ResolveTargetTableForSyncIdKey(sourceTable, kv.Key);
                if (targetTable == null) continue;
                if (!byTarget.TryGetValue(targetTable, out var set))
                    byTarget[targetTable] = set = new HashSet<Guid>();
                set.Add(syncId);
            }
        }
        return byTarget;
    }

    // Warm the shared SyncId→local-Id cache for a SET of referenced SyncIds in
    // ONE scoped IN-list query. Only ids not already cached are fetched.
    private async Task SeedSyncIdCacheForReferencesAsync(
        Dictionary<string, Dictionary<Guid, object>> cache,
        string tableName, IEnumerable<Guid> syncIds, bool isStringId,
        CancellationToken cancellationToken)
    {
        // Unlike the full seed, a name that fails the check adds no cache entry at all.
        if (!IsSafeIdentifier(tableName)) return;
        // An existing entry is extended in place, so ids cached by an earlier seed or batch are
        // kept and not fetched again.
        if (!cache.TryGetValue(tableName, out var lookup))
            cache[tableName] = lookup = new Dictionary<Guid, object>();

        var missing = new List<Guid>();
        foreach (var id in syncIds)
            if (id != Guid.Empty && !lookup.ContainsKey(id)) missing.Add(id);
        // When every id is already cached, no connection is opened.
        if (missing.Count == 0) return;

        // Raw ADO.NET, not EF, same as SeedSyncIdCacheAsync.
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            try
            {
                // Works in chunks of 400: 1000 missing ids run as 400, 400 and 200. Parameter
                // names restart at @p0 because each chunk uses a new command.
                for (var i = 0; i < missing.Count; i += 400)
                {
                    var take = Math.Min(400, missing.Count - i);
                    using var cmd = conn.CreateCommand();
                    var ps = new string[take];
                    for (var p = 0; p < take; p++)
                    {
                        ps[p] = "@p" + p;
                        var prm = cmd.CreateParameter();
                        prm.ParameterName = ps[p];
                        // The Guid itself is bound, not its text.
                        prm.Value = missing[i + p];
                        cmd.Parameters.Add(prm);
                    }
                    cmd.CommandText =
                        $"SELECT \"Id\", \"SyncId\" FROM \"{tableName}\" WHERE \"SyncId\" IN ({string.Join(",", ps)})";
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        var syncIdStr = reader.GetValue(1)?.ToString();
                        // A SyncId that was asked for but is absent from the table gets no entry,
                        // so it stays missing and is asked for again on a later call.
                        if (syncIdStr == null || !Guid.TryParse(syncIdStr, out var syncId)) continue;
                        if (isStringId)
                        {
                            var idStr = reader.GetValue(0)?.ToString();
                            if (idStr != null) lookup[syncId] = idStr;
                        }
                        else
                        {
                            var idVal = reader.GetValue(0);
                            if (idVal == null || idVal == DBNull.Value) continue;
                            if (int.TryParse(idVal.ToString(), out var intVal)) lookup[syncId] = intVal;
                            else if (Guid.TryParse(idVal.ToString(), out var guidVal)) lookup[syncId] = guidVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; rows from chunks read before the failure stay in the
                // cache.
                _logger.LogWarning(ex, "Scoped SyncId cache seed failed for {Table}", tableName);
            }
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    /// <summary>
    /// Accepts letters, digits and underscores only, and the name may not start with a digit.
    /// "Order_Items" passes, while "2Orders" or a name containing a quote or space fails. Each
    /// method here that quotes a name into SQL checks it with this first.
    /// </summary>
    private static bool IsSafeIdentifier(string? name) =>
        !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");

    /// <summary>A SyncId held as text, bound as the uuid the column holds (text that is no Guid stays text).</summary>
    private static object SyncIdValue(string syncId) => Guid.TryParse(syncId, out var id) ? id : syncId;

    /// <summary>
    /// The table's columns in order, one row each with the name at index 1 (as SQLite's table_info lists
    /// them), from PostgreSQL's catalog.
    /// </summary>
    private static void SetTableInfoCommand(System.Data.Common.DbCommand cmd, string tableName)
    {
        // current_schema() limits the rows to the connection's current schema, so a same-named
        // table in another schema does not add its columns.
        cmd.CommandText = "SELECT ordinal_position, column_name FROM information_schema.columns " +
                          "WHERE table_schema = current_schema() AND table_name = @table ORDER BY ordinal_position";
        var table = cmd.CreateParameter();
        table.ParameterName = "@table";
        table.Value = tableName;
        cmd.Parameters.Add(table);
    }

    /// <summary>
    /// Returns a table's column names as a case-insensitive set, cached per table name in
    /// _tableColumnsCache. A name that fails the identifier check caches an empty set without any
    /// query. A failed query returns an empty set without caching it, so the next call tries again.
    /// </summary>
    private async Task<HashSet<string>> GetTableColumnsAsync(string tableName, CancellationToken cancellationToken)
    {
        if (_tableColumnsCache.TryGetValue(tableName, out var cached))
            return cached;

        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (IsSafeIdentifier(tableName))
        {
            var conn = _context.Database.GetDbConnection();
            var wasOpen = conn.State == System.Data.ConnectionState.Open;
            if (!wasOpen) await conn.OpenAsync(cancellationToken);
            try
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    SetTableInfoCommand(cmd, tableName);
                    using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                        cols.Add(reader.GetString(1));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Column list failed for {Table}", tableName);
                    return cols;
                }
            }
            finally
            {
                if (!wasOpen) await conn.CloseAsync();
            }
        }

        _tableColumnsCache[tableName] = cols;
        return cols;
    }

    /// <summary>
    /// Returns the first Id whose SyncId matches, in whatever type the provider returns it. Returns
    /// null when no row matches, the Id is NULL, the name fails the check, or the query throws.
    /// </summary>
    private async Task<object?> LookupLocalIdBySyncIdAsync(
        string targetTable, string targetSyncId, CancellationToken cancellationToken)
    {
        if (!IsSafeIdentifier(targetTable)) return null;
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT \"Id\" FROM \"" + targetTable + "\" WHERE \"SyncId\" = @sid LIMIT 1";
            var p = cmd.CreateParameter();
            p.ParameterName = "@sid";
            p.Value = SyncIdValue(targetSyncId);
            cmd.Parameters.Add(p);
            var v = await cmd.ExecuteScalarAsync(cancellationToken);
            // ExecuteScalarAsync gives null for no row and DBNull for a NULL Id; both come back as
            // null, so the caller treats them alike as unresolved.
            return v == DBNull.Value ? null : v;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Local-Id lookup failed for {Table} SyncId {SyncId}", targetTable, targetSyncId);
            return null;
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    // "<Entity>Id" → "<Entity>SyncId"; null when the FK column does not follow
    // that naming.
    private static string? DeriveSyncIdColumnForFk(string fkColumn)
    {
        // Matching is ordinal: "CustomerId" → "CustomerSyncId", while "Id" (nothing before the
        // suffix) and "Customerid" return null.
        if (fkColumn.Length <= 2 || !fkColumn.EndsWith("Id", StringComparison.Ordinal)) return null;
        return fkColumn[..^2] + "SyncId";
    }

    // ==================== PULL DOWN-HEALS (heal-on-receive) ====================
    // The pull keeps a DB-backed queue of unresolved references.
    // PreResolveForeignKeysInData resolves every reference it CAN;
    // unresolvables become PendingFkResolution rows which this worker re-resolves
    // every cycle. Resolved ones are removed; still-unresolvable ones stay and
    // count their retries.

    /// <summary>Re-resolve unresolved cross-references later. Runs after the
    /// pull so a parent pulled later in the same run heals immediately. Can
    /// also drain entries still parked from earlier runs. No-op when there is
    /// nothing to drain.</summary>
    private async Task DrainPendingFkResolutionsAsync(
        IReadOnlyCollection<PendingFkResolution>? newMisses,
        bool includePersistedQueue,
        CancellationToken cancellationToken)
    {
        // With no persisted queue to drain and no new misses, no query runs at all.
        if (!includePersistedQueue && (newMisses == null || newMisses.Count == 0)) return;

        List<PendingFkResolution> pending;
        // A full drain loads every queued entry. Otherwise only entries for rows that produced new
        // misses are loaded, and those are used only to skip duplicates below; they are not
        // retried in this pass.
        if (includePersistedQueue)
        {
            pending = await _context.PendingFkResolutions.ToListAsync(cancellationToken);
        }
        else
        {
            var missRowIds = newMisses!.Select(m => m.RowSyncId).Distinct().ToList();
            pending = await _context.PendingFkResolutions
                .Where(p => missRowIds.Contains(p.RowSyncId))
                .ToListAsync(cancellationToken);
        }
        // The key is table, row SyncId and FK column, so there is one entry per FK of one row.
        var byKey = new Dictionary<(string t, string r, string c), PendingFkResolution>();
        foreach (var p in pending) byKey[(p.TableName, p.RowSyncId, p.FkColumn)] = p;

        var now = DateTime.UtcNow;
        var work = includePersistedQueue ? new List<PendingFkResolution>(pending) : new List<PendingFkResolution>();
        if (newMisses != null)
        {
            foreach (var m in newMisses)
            {
                var key = (m.TableName, m.RowSyncId, m.FkColumn);
                // A miss that is already queued, whether persisted or earlier in this list, is not
                // added again, so one row FK never gets two entries.
                if (byKey.ContainsKey(key)) continue;
                m.FirstSeenUtc = now;
                m.LastTryUtc = now;
                byKey[key] = m;
                work.Add(m);
            }
        }

        int resolved = 0, stillPending = 0;
        foreach (var p in work)
        {
            // New misses have never been stored and still have Id 0. Stored entries are removed on
            // success, while new ones are Added to the context only when they stay pending, so a
            // miss healed on its first try never reaches the queue table.
            var isPersisted = p.Id != 0;

            // Never build SQL from identifiers that failed validation, and never
            // heal a column that does not exist on the local table. Such an
            // entry can never heal, so it is dropped loudly instead of retried
            // forever.
            if (!IsSafeIdentifier(p.TableName) || !IsSafeIdentifier(p.FkColumn) ||
                !(await GetTableColumnsAsync(p.TableName, cancellationToken)).Contains(p.FkColumn))
            {
                _logger.LogError(
                    "Pull FK heal: dropping unhealable entry {Table}.{FkColumn} (row {RowSyncId} → {TargetTable} {TargetSyncId}) — no such column; FK-column derivation is wrong for this table",
                    p.TableName, p.FkColumn, p.RowSyncId, p.TargetTable, p.TargetSyncId);
                // A new entry that fails the check is simply not stored.
                if (isPersisted) _context.PendingFkResolutions.Remove(p);
                continue;
            }

            // An ARRAY FK column is healed by rebuilding the WHOLE array, not by
            // a scalar lookup.
            if (_arrayFkByFkCol.TryGetValue((p.TableName, p.FkColumn), out var arrCfg))
            {
                // The tuple holds the SyncId-array column, the target table and whether the array
                // is comma-separated, in the order ResolveArrayFkRowAsync takes them.
                var arrResolved = await ResolveArrayFkRowAsync(
                    p.TableName, p.RowSyncId, arrCfg.Item1, p.FkColumn,
                    arrCfg.Item2, arrCfg.Item3, cancellationToken);
                if (arrResolved)
                {
                    if (isPersisted) _context.PendingFkResolutions.Remove(p);
                    resolved++;
                }
                else
                {
                    p.Attempts++;
                    p.LastTryUtc = now;
                    if (!isPersisted) _context.PendingFkResolutions.Add(p);
                    stillPending++;
                }
                continue;
            }

            // Re-key the lookup off the row's LIVE local SyncId-reference column,
            // not the captured TargetSyncId: when the referencing row's FK changes
            // the captured value goes stale, while the live column follows it.
            // Read failed → retry later. Row missing or reference empty → nothing
            // to heal, drop the entry. Column absent → fall back to the captured
            // TargetSyncId.
            var targetSyncId = p.TargetSyncId;
            // An override names the reference column for this table and FK; otherwise the name is
            // derived, e.g. FkColumn "CustomerId" → "CustomerSyncId".
            var syncIdCol = _pullSyncIdColumnByFkOverrides.TryGetValue((p.TableName, p.FkColumn), out var ovCol)
                ? ovCol : DeriveSyncIdColumnForFk(p.FkColumn);
            if (syncIdCol != null && (await GetTableColumnsAsync(p.TableName, cancellationToken)).Contains(syncIdCol))
            {
                var read = await ReadRowColumnBySyncIdAsync(p.TableName, syncIdCol, p.RowSyncId, cancellationToken);
                if (!read.ok)
                {
                    p.Attempts++; p.LastTryUtc = now;
                    if (!isPersisted) _context.PendingFkResolutions.Add(p);
                    stillPending++;
                    continue;
                }
                if (!read.rowFound || !TryParseSyncId(read.value, out var liveSyncId))
                {
                    // An entry that was never stored is just dropped; a stored one is removed from
                    // the queue.
                    if (!isPersisted) continue;
                    _context.PendingFkResolutions.Remove(p);
                    continue;
                }
                targetSyncId = liveSyncId.ToString();
                // The comparison ignores case because Guid.ToString yields lower case while the
                // captured text may differ only in case. Only a real change of reference rewrites
                // the stored value.
                if (!string.Equals(targetSyncId, p.TargetSyncId, StringComparison.OrdinalIgnoreCase))
                    p.TargetSyncId = targetSyncId; // keep the diag entry in step with the live ref
            }

            // Looks up the target table using the live SyncId, or the captured one when no live
            // column was read. A failed lookup and a missing target both return null and are
            // retried later.
            var localId = await LookupLocalIdBySyncIdAsync(p.TargetTable, targetSyncId, cancellationToken);
            if (localId != null)
            {
                // The doubled braces leave literal {0} and {1} in the string, which
                // ExecuteSqlRawAsync binds as parameters. The table and column names were both
                // checked above.
                var q = $"UPDATE \"{p.TableName}\" SET \"{p.FkColumn}\" = {{0}} WHERE \"SyncId\" = {{1}}";
                // The local Id is written exactly as the lookup returned it. The row is found by
                // its own SyncId, bound as a uuid when the text parses as one.
                await _context.Database.ExecuteSqlRawAsync(q, new object[] { localId, SyncIdValue(p.RowSyncId) }, cancellationToken);
                if (isPersisted) _context.PendingFkResolutions.Remove(p);
                resolved++;
            }
            else
            {
                p.Attempts++;
                p.LastTryUtc = now;
                if (!isPersisted) _context.PendingFkResolutions.Add(p);
                stillPending++;
            }
        }

        // The UPDATEs have already run by this point; all queue removals and additions from this
        // pass are saved together in one SaveChangesAsync.
        if (_context.ChangeTracker.HasChanges()) await _context.SaveChangesAsync(cancellationToken);
        // Logs only when something was tried; dropped entries are counted in neither number.
        if (resolved > 0 || stillPending > 0)
            _logger.LogInformation("Pull FK heal: {Resolved} resolved, {Pending} still waiting (queue drain)", resolved, stillPending);
    }

    /// <summary>
    /// ok=false means the read could not be made (a name failed the check or the query threw), and
    /// the caller retries later. ok=true with rowFound=false means no row has that SyncId. A NULL
    /// column value comes back as null.
    /// </summary>
    private async Task<(bool ok, bool rowFound, object? value)> ReadRowColumnBySyncIdAsync(
        string table, string column, string rowSyncId, CancellationToken cancellationToken)
    {
        if (!IsSafeIdentifier(table) || !IsSafeIdentifier(column)) return (false, false, null);
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT \"{column}\" FROM \"{table}\" WHERE \"SyncId\" = @sid LIMIT 1";
            var p = cmd.CreateParameter();
            p.ParameterName = "@sid";
            p.Value = SyncIdValue(rowSyncId);
            cmd.Parameters.Add(p);
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
                return (true, false, null); // row not found
            var v = reader.GetValue(0);
            return (true, true, v == DBNull.Value ? null : v);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Row column read failed for {Table}.{Column} SyncId {SyncId}", table, column, rowSyncId);
            return (false, false, null);
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    // Rebuild an array FK column from the row's array of member SyncIds. Returns
    // true once every member resolved (or the array is empty).
    private async Task<bool> ResolveArrayFkRowAsync(
        string table, string rowSyncId, string syncIdsCol, string fkIdsCol,
        string targetTable, bool isCommaSeparated, CancellationToken cancellationToken)
    {
        // Any name that fails the check counts as not resolved, so the drain keeps retrying the
        // entry.
        if (!IsSafeIdentifier(table) || !IsSafeIdentifier(syncIdsCol) ||
            !IsSafeIdentifier(fkIdsCol) || !IsSafeIdentifier(targetTable))
            return false;

        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            string? rawSyncIds;
            using (var read = conn.CreateCommand())
            {
                read.CommandText = $"SELECT \"{syncIdsCol}\" FROM \"{table}\" WHERE \"SyncId\" = @sid LIMIT 1";
                var prm = read.CreateParameter();
                prm.ParameterName = "@sid";
                prm.Value = SyncIdValue(rowSyncId);
                read.Parameters.Add(prm);
                var v = await read.ExecuteScalarAsync(cancellationToken);
                // A missing row and a NULL column both give null here.
                rawSyncIds = v == null || v == DBNull.Value ? null : v.ToString();
            }

            var members = ParseSyncIdArray(rawSyncIds, isCommaSeparated);
            // No members means there is nothing to resolve, so the entry counts as healed.
            if (members.Count == 0) return true;

            var map = await LookupLocalIdsBySyncIdsAsync(targetTable, members, cancellationToken);
            // Members keep their order and unresolved ones are left out: for members A, B and C
            // with only A and C found, the written list is [idA, idC].
            var localIds = members.Where(map.ContainsKey).Select(g => map[g]).ToList();
            // A partial list is still written so that resolved members take effect now; nothing is
            // written when no member resolved.
            if (localIds.Count > 0)
            {
                var q = $"UPDATE \"{table}\" SET \"{fkIdsCol}\" = {{0}} WHERE \"SyncId\" = {{1}}";
                await _context.Database.ExecuteSqlRawAsync(
                    q, new object[] { SerializeLocalIdArray(localIds, isCommaSeparated), SyncIdValue(rowSyncId) }, cancellationToken);
            }
            // True only when every member resolved. With 3 members and 2 found it returns false,
            // so the drain keeps the entry and rebuilds the full array on a later pass.
            return localIds.Count == members.Count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Array FK heal failed for {Table}.{Col} row {Row}", table, fkIdsCol, rowSyncId);
            return false;
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    /// <summary>
    /// Resolve a batch of target SyncIds to their local integer PKs with a
    /// single scoped SELECT per 400-id chunk, instead of one SELECT per
    /// member. Unknown ids / non-safe tables are simply absent from the result.
    /// </summary>
    private async Task<Dictionary<Guid, int>> LookupLocalIdsBySyncIdsAsync(
        string targetTable, IEnumerable<Guid> syncIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, int>();
        if (!IsSafeIdentifier(targetTable)) return result;

        // Distinct keeps the same id from being bound twice.
        var guidList = syncIds.Distinct().ToList();
        if (guidList.Count == 0) return result;

        // Raw ADO.NET, not EF, like the other raw pull-sync queries.
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == System.Data.ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            // Chunk to stay well under SQLITE_MAX_VARIABLE_NUMBER (999).
            for (var i = 0; i < guidList.Count; i += 400)
            {
                var take = Math.Min(400, guidList.Count - i);
                using var cmd = conn.CreateCommand();
                var ps = new string[take];
                for (var p = 0; p < take; p++)
                {
                    ps[p] = "@p" + p;
                    var prm = cmd.CreateParameter();
                    prm.ParameterName = ps[p];
                    prm.Value = guidList[i + p];
                    cmd.Parameters.Add(prm);
                }
                cmd.CommandText =
                    $"SELECT \"Id\", \"SyncId\" FROM \"{targetTable}\" WHERE \"SyncId\" IN ({string.Join(",", ps)})";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var idRaw = reader.GetValue(0);
                    var syncIdRaw = reader.GetValue(1);
                    // Rows whose Id is not an int are skipped, so the caller sees those members as
                    // unresolved.
                    if (syncIdRaw == null || idRaw == null || idRaw == DBNull.Value)
                        continue;
                    if (!Guid.TryParse(syncIdRaw.ToString(), out var syncId)) continue;
                    if (int.TryParse(idRaw.ToString(), out var id))
                        result[syncId] = id;
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed; ids from chunks read before the failure are still returned.
            _logger.LogWarning(ex, "Batch SyncId→Id lookup failed for {Table}", targetTable);
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }

        return result;
    }
}
