using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    private async Task MarkEntityTypeAsSyncedAsync(
        string entityType,
        Dictionary<Guid, int> syncIdVersions,
        DateTime syncTime,
        CancellationToken cancellationToken)
    {
        // Get table name from entity type
        var tableName = GetTableNameFromEntityType(entityType);
        // Unknown types are only logged. Their rows keep IsPendingSync set and are picked up again
        // by the next push.
        if (tableName == null)
        {
            _logger.LogWarning("Unknown entity type in MarkEntityTypeAsSyncedAsync: {EntityType}", entityType);
            return;
        }

        // The round-trip "o" format keeps full precision and the DateTime kind, so the stored text
        // parses back to the same instant.
        var syncTimeStr = syncTime.ToString("o");
        int totalRowsAffected = 0;
        
        foreach (var (syncId, expectedVersion) in syncIdVersions)
        {
            // Only mark entities as synced if their SyncVersion matches what we pushed.
            // This prevents a race condition where a user edit (which increments SyncVersion)
            // happens while the push is in progress. Without this check, the edit would be
            // marked as synced even though the edited data was never pushed to cloud.
            // 
            // WHERE clause includes both SyncId AND SyncVersion to ensure we only mark
            // the exact version that was pushed, not any newer version
            var updateSql = $@"
                UPDATE ""{tableName}"" 
                SET ""IsPendingSync"" = 0, ""LastSyncedUtc"" = @p0 
                WHERE ""SyncId"" = @p1 AND ""SyncVersion"" = @p2";
            
            // Each pushed SyncId gets its own parameterised UPDATE, so a failure partway leaves
            // earlier rows marked and later ones pending.
            var rowsAffected = await _context.Database.ExecuteSqlRawAsync(
                updateSql,
                new object[] { 
                    new SqliteParameter("@p0", syncTimeStr), 
                    new SqliteParameter("@p1", syncId.ToString()),
                    new SqliteParameter("@p2", expectedVersion)
                },
                cancellationToken);
                
            totalRowsAffected += rowsAffected;
        }
        
        // A shortfall means some pushed rows no longer carried the pushed SyncVersion or no longer
        // exist. For example, 10 pushed and 7 updated logs 3 skipped. It is only logged; those
        // rows stay pending.
        if (totalRowsAffected < syncIdVersions.Count)
        {
            var skipped = syncIdVersions.Count - totalRowsAffected;
            _logger.LogInformation(
                "MarkEntityTypeAsSyncedAsync: {EntityType} - {Total} entities pushed, {Updated} marked synced ({Skipped} had version changes during push)",
                entityType, syncIdVersions.Count, totalRowsAffected, skipped);
        }
    }

    /// <summary>
    /// Applies a batch of entities pulled from cloud to the local SQLite store.
    ///
    /// Flow per entity type:
    ///   1. Seed the SyncId cache for the target tables the batch references
    ///   2. Pre-warm the existing local entities for the batch
    ///   3. Pre-resolve FK SyncIds to local Ids and apply each entity
    ///   4. Save once per entity type, retrying row by row if the batch save fails
    ///
    /// Returns (applied, conflicts).
    /// </summary>
    internal async Task<(int applied, int conflicts)> ApplyPulledEntitiesAsync(
        Dictionary<string, List<SyncEntityData>> entities,
        int localOrgId,
        CancellationToken cancellationToken,
        List<(string entityType, SyncEntityData entityData)>? deferredSink = null)
    {
        if (entities == null || !entities.Any())
            return (0, 0);

        var applied = 0;
        var conflicts = 0;

        // Webhook emits recorded during the pull are buffered and flushed after the
        // connection re-establishes FK enforcement at the end of this method.
        _pendingWebhookEmits.Clear();

        // Suppress UpdateSyncFields's side-effect block for pull-path SaveChangesAsync.
        // Reset in the finally block alongside _pullSyncIdCache.
        _context.SuppressSyncFieldUpdates = true;

        // Cache of SyncId → local DB row Id (int or Guid) per target table. Populated as we
        // process batches so FK references within the same batch resolve. Array/self-ref FKs
        // are still handled by the post-pull resolution pass below.
        var syncIdCache = new Dictionary<string, Dictionary<Guid, object>>(StringComparer.OrdinalIgnoreCase);
        // The field exposes the same cache to other members while the pull runs. It is nulled in
        // the finally block so it never outlives the pull.
        _pullSyncIdCache = syncIdCache;

        // FK misses that could not be resolved from the cache during the per-row apply.
        // Each is re-resolved at end-of-pull once the target's syncIdCache is fully populated.
        var fkMisses = new List<PendingFkResolution>();

        // Pre-seed syncIdCache for AspNetUsers (string IDs, small table) so person
        // references resolve even when the referenced user arrives in the same batch.
        await SeedSyncIdCacheAsync(syncIdCache, "AspNetUsers", isStringId: true, cancellationToken);

        // Pre-seed Org lookup. DTOs carry the organization SyncId (Guid); the cache
        // translates the Guid into the local int Organizations.Id.
        await SeedSyncIdCacheAsync(syncIdCache, "Organizations", isStringId: false, cancellationToken);

        // Disable FK enforcement on the connection so ordering issues inside the
        // batch don't fail mid-flight.
        var conn = _context.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(cancellationToken);

        try
        {
            // PRAGMA outside transaction.
            using (var pragmaCmd = conn.CreateCommand())
            {
                // SQLite ignores a foreign_keys change made inside a transaction, so this must run
                // before any SaveChangesAsync opens one.
                pragmaCmd.CommandText = "PRAGMA foreign_keys = OFF";
                await pragmaCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var (entityType, entityList) in entities)
            {
                // This is null for an unknown entity type. The batch is still applied, but no
                // references are scoped to a source table and the saved rows are not seeded back
                // into the cache.
                var tableName = GetTableNameFromEntityType(entityType);

                // Scoped cache seed: walk the batch, group referenced SyncIds by target
                // table, query SQLite once per (target table, missing SyncIds) pair, and
                // merge into the long-running cache so downstream tables pulled in the
                // same run resolve before their dependents are pre-resolved.
                foreach (var targetTable in CollectReferencedSyncIdsByTarget(entityList, tableName))
                {
                    // Only AspNetUsers uses string Ids. Every other target is read as int, falling
                    // back to Guid.
                    await SeedSyncIdCacheForReferencesAsync(
                        syncIdCache,
                        targetTable.Key,
                        targetTable.Value,
                        isStringId: targetTable.Key == "AspNetUsers",
                        cancellationToken);
                }

                // Pre-warm existing-entity lookup for this batch instead of one lookup per row.
                await PrewarmExistingEntitiesAsync(entityType, entityList, cancellationToken);

                var appliedFirstPass = new HashSet<SyncEntityData>(ReferenceEqualityComparer.Instance);
                var failedFirstPass = new HashSet<SyncEntityData>(ReferenceEqualityComparer.Instance);
                // Per-row error scope: a failure on one row is logged and counted as a
                // conflict so the rest of the batch still applies.
                foreach (var entityData in entityList)
                {
                    try
                    {
                        // Pre-resolve FK syncIds to local Id values. Misses are queued
                        // for end-of-pull re-resolution (PendingFkResolution).
                        if (entityData.Data != null)
                        {
                            // This mutates entityData.Data in place, writing local Ids under the
                            // camelCase FK keys. The retry pass below calls it again on the same
                            // dictionaries and overwrites those keys with the same values.
                            PreResolveForeignKeysInData(entityData.Data, tableName, entityData.SyncId, syncIdCache, localOrgId, fkMisses);
                        }

                        // applied counts only rows that ApplySingleEntityAsync reports as changed.
                        // Rows that throw are counted as conflicts instead.
                        if (await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                        {
                            applied++;
                            appliedFirstPass.Add(entityData);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to apply {EntityType} {SyncId}", entityType, entityData.SyncId);
                        conflicts++;
                        failedFirstPass.Add(entityData);
                    }
                }
                // Save once per entity-type, then add the saved rows to the SyncId cache.
                try
                {
                    // Seeding runs after the save because new rows only get local Ids once they
                    // are written. Later entity types in the same pull can then resolve references
                    // to them from the cache.
                    await _context.SaveChangesAsync(cancellationToken);
                    if (tableName != null)
                    {
                        await SeedSyncIdCacheForReferencesAsync(
                            syncIdCache, tableName, entityList.Select(e => e.SyncId), tableName == "AspNetUsers", cancellationToken);
                    }
                }
                catch (Exception batchEx)
                {
                    // Retry per-entity so one failing row can't drop the whole batch.
                    // Successful entries persist; the one that actually fails is handed
                    // to the deferred sink or logged.
                    _logger.LogWarning(batchEx,
                        "Batch save failed for {EntityType} during pull; retrying individually to avoid dropping the whole batch",
                        entityType);

                    // Detaching Added and Modified entries throws away every pending change from
                    // the failed batch. Unchanged and Deleted entries stay tracked.
                    foreach (var entry in _context.ChangeTracker.Entries()
                        .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
                        .ToList())
                    {
                        entry.State = EntityState.Detached;
                    }
                    // Pair the change-tracker detach with clearing the pre-warmed lookup
                    // so the retry doesn't see rows that were just detached.
                    _pullExistingBySyncId = null;
                    // The pre-warm is not redone for the retry, so ApplySingleEntityAsync runs
                    // with no pre-warmed lookup here.
                    _pullExistingEntityType = null;

                    // The retry re-applies the whole list, including rows that already threw
                    // during the first pass.
                    foreach (var entityData in entityList)
                    {
                        try
                        {
                            if (entityData.Data != null)
                            {
                                PreResolveForeignKeysInData(entityData.Data, tableName, entityData.SyncId, syncIdCache, localOrgId, fkMisses);
                            }
                            // A save happens only when the apply reported a change. Each save
                            // commits that row on its own.
                            if (await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                            {
                                // Persist per-row so a single failure can't take siblings with it.
                                await _context.SaveChangesAsync(cancellationToken);
                            }
                        }
                        catch (Exception rowEx)
                        {
                            // Roll back the bad row's tracked-state so it doesn't leak into the
                            // next per-row SaveChangesAsync. Detached == not tracked at all.
                            foreach (var entry in _context.ChangeTracker.Entries()
                                .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified)
                                .ToList())
                            {
                                entry.State = EntityState.Detached;
                            }
                            // Failed retry rows are taken back out of the applied count built up
                            // in the first pass.
                            if (appliedFirstPass.Contains(entityData))
                                applied--;

                            // Hand the row to the caller's deferred sink when one is supplied.
                            if (deferredSink != null)
                            {
                                deferredSink.Add((entityType, entityData));
                                // Rows handed to the deferred sink are not counted as conflicts
                                // and are not logged here.
                                continue;
                            }
                            // Without a sink the row is dropped for this pull and counted as a
                            // conflict.
                            if (!failedFirstPass.Contains(entityData))
                                conflicts++;
                            _logger.LogWarning(rowEx,
                                "Dropped one {EntityType} entity during pull (no deferred sink): {Message}",
                                entityType, rowEx.GetBaseException().Message);
                        }
                    }
                    // Refresh the SyncId cache for this batch — the per-row saves above
                    // grow the local table after the cache was seeded.
                    if (tableName != null)
                    {
                        // This runs even when some rows failed. Only SyncIds that now exist in the
                        // table are added; the rest stay uncached.
                        await SeedSyncIdCacheForReferencesAsync(
                            syncIdCache, tableName, entityList.Select(e => e.SyncId), tableName == "AspNetUsers", cancellationToken);
                    }
                }

                // Self-referential FKs are resolved in a separate pass per entity type.
                if (_selfReferentialPullTypes.TryGetValue(entityType, out var selfRefMap))
                {
                    try
                    {
                        // This runs per entity type after that type's save, so parent rows from
                        // the same batch already have local Ids. A failure is logged and does not
                        // stop the remaining types.
                        await ResolveSelfReferentialFKsAsync(
                            selfRefMap.Item1,
                            selfRefMap.Item2,
                            selfRefMap.Item3,
                            cancellationToken);
                    }
                    catch (Exception selfRefEx)
                    {
                        _logger.LogWarning(selfRefEx,
                            "Failed to resolve self-referential FKs for {EntityType}", entityType);
                    }
                }
            }

            // Two-pass FK resolution:
            //   1. Post-pull sweep — resolves array FKs for the tables touched by this pull.
            //   2. PendingFkResolution drain — re-resolves the misses captured above
            //      against the now-fully-populated cache.
            //
            // Both skipped when nothing applied AND no FK misses captured, which keeps
            // the no-change-pull path cheap.
            if (applied > 0 || fkMisses.Count > 0)
            {
                // Only worth running the sweep if we actually wrote something.
                if (applied > 0)
                {
                    // Null table names are filtered out first; the trailing ! only silences
                    // nullability.
                    var touchedTables = entities.Keys
                        .Select(GetTableNameFromEntityType)
                        .Where(t => t != null)
                        .ToHashSet()!;
                    // The sweep also receives the miss list, before it is drained below.
                    await PostPullResolveArrayFKsAsync(touchedTables, fkMisses, cancellationToken);
                }

                // This still runs when nothing applied, because misses can be captured from rows
                // whose apply reported no change or threw.
                await DrainPendingFkResolutionsAsync(fkMisses, deferSave: false, cancellationToken);
            }
        }
        finally
        {
            // Reset the whole-pull flag in finally so it unsticks even on exception.
            _context.SuppressSyncFieldUpdates = false;
            _pullSyncIdCache = null;
            _pullExistingBySyncId = null;
            _pullExistingEntityType = null;
            // Clearing the tracker drops every entity loaded or attached during the pull, so
            // nothing from it carries into the next use of the context.
            _context.ChangeTracker.Clear();

            // Resume PRAGMA foreign_keys = ON; only valid outside a transaction.
            using var fkCmd = conn.CreateCommand();
            fkCmd.CommandText = "PRAGMA foreign_keys = ON";
            await fkCmd.ExecuteNonQueryAsync(CancellationToken.None);
            // The connection is closed even if it was already open on entry, since it was
            // deliberately held open for the pull.
            await conn.CloseAsync();
        }

        // Flush deferred webhook emits now that the DB is in a settled state (connection
        // closed, FK enforcement back on).
        await FlushPendingWebhookEmitsAsync(cancellationToken);

        // Emits are flushed before returning, so the caller only regains control once
        // notifications have been attempted.
        return (applied, conflicts);
    }

    /// <summary>Queue a webhook emit to fire after the pull's DB work has settled.
    /// Cheap synchronous capture; the actual emit happens in
    /// <see cref="FlushPendingWebhookEmitsAsync"/>.</summary>
    private void RecordWebhookEmit(int orgId, string eventType, Func<object?> payloadFactory)
    {
        // Captures with no emitter or a non-positive org id are dropped here and never reach the
        // flush.
        if (_webhookEmitter == null || orgId <= 0) return;
        _pendingWebhookEmits.Add((orgId, eventType, payloadFactory));
    }

    /// <summary>Drain _pendingWebhookEmits by invoking _webhookEmitter.EmitAsync for
    /// each. Runs after the pull's DB work closes — see caller comment.</summary>
    private async Task FlushPendingWebhookEmitsAsync(CancellationToken cancellationToken)
    {
        if (_webhookEmitter == null || _pendingWebhookEmits.Count == 0)
        {
            // The list is cleared even without an emitter, so entries never carry over into a
            // later pull.
            _pendingWebhookEmits.Clear();
            return;
        }

        // Snapshot to a local list so any EmitAsync that re-appends to _pendingWebhookEmits
        // doesn't see the same entries twice or break enumeration.
        var snapshot = _pendingWebhookEmits.ToList();
        _pendingWebhookEmits.Clear();

        foreach (var (orgId, eventType, payloadFactory) in snapshot)
        {
            try
            {
                // The payload is built only at flush time, after the pull's writes and FK
                // resolution. A null payload skips the emit quietly.
                var payload = payloadFactory();
                if (payload == null) continue;
                await _webhookEmitter.EmitAsync(orgId, eventType, payload, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to emit sync-applied webhook {EventType}", eventType);
            }
        }
    }

    /// <summary>
    /// Pre-loads SyncId → Id mappings for a small lookup table (for example AspNetUsers
    /// and Organizations) so the cache is warm before processing.
    /// </summary>
    private async Task SeedSyncIdCacheAsync(Dictionary<string, Dictionary<Guid, object>> cache, string tableName, bool isStringId, CancellationToken cancellationToken)
    {
        var lookup = new Dictionary<Guid, object>();
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            using var cmd = conn.CreateCommand();
            // Rows without a SyncId are excluded in SQL. Unparseable SyncId text is skipped while
            // reading.
            cmd.CommandText = $"SELECT \"Id\", \"SyncId\" FROM \"{tableName}\" WHERE \"SyncId\" IS NOT NULL AND \"SyncId\" != '00000000-0000-0000-0000-000000000000'";
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var sidStr = reader.GetValue(1)?.ToString();
                if (sidStr == null || !Guid.TryParse(sidStr, out var sid)) continue;
                if (isStringId)
                {
                    var idStr = reader.GetValue(0)?.ToString();
                    if (idStr != null) lookup[sid] = idStr;
                }
                else
                {
                    var idObj = reader.GetValue(0);
                    if (idObj == null || idObj == DBNull.Value) continue;
                    // An int Id is tried first, then a Guid. Ids of any other shape are left out
                    // of the lookup.
                    if (int.TryParse(idObj.ToString(), out var idInt)) lookup[sid] = idInt;
                    else if (Guid.TryParse(idObj.ToString(), out var idGuid)) lookup[sid] = idGuid;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure leaves whatever was read before the error. That partial, possibly empty,
            // lookup is still stored below.
            _logger.LogWarning(ex, "Failed to seed SyncId cache for {Table}", tableName);
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
        // This replaces any earlier entry for the table instead of merging into it.
        cache[tableName] = lookup;
    }

    /// <summary>
    /// Pre-resolves cloud syncId references to local DB IDs before SaveChanges.
    /// Mutates data in-place: adds resolved FKs and records misses for later resolution.
    /// </summary>
    private void PreResolveForeignKeysInData(
        Dictionary<string, object?> data, string? tableName, Guid rowSyncId,
        Dictionary<string, Dictionary<Guid, object>> syncIdCache, int localOrgId,
        List<PendingFkResolution>? misses)
    {
        // Set organization ID
        data["organizationId"] = localOrgId;

        // Find all syncId FK keys in the data
        var syncIdKeys = data.Keys
            .Where(k => k.EndsWith("SyncId", StringComparison.OrdinalIgnoreCase) &&
                        !k.Equals("syncId", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Only keys ending in SyncId are visited, excluding the row's own syncId. Other keys are
        // left untouched.
        foreach (var syncIdKey in syncIdKeys)
        {
            // Missing, empty, all-zero or non-Guid values are skipped. No local FK is written for
            // them and no miss is recorded.
            if (!TryParseSyncId(data.GetValueOrDefault(syncIdKey), out var targetSyncId))
            {
                continue;
            }

            // Determine target table from FK name. Scope-specific overrides win
            // first (some DTO keys are ambiguous between Person and Position).
            var targetTable = ResolveTargetTableForSyncIdKey(tableName, syncIdKey);
            // Keys with no mapped target are ignored entirely, not queued as misses.
            if (targetTable == null)
            {
                continue;
            }

            // FK column: per-table override when the default derivation produces a
            // name that doesn't exist on this table (e.g. "LocationOriginSyncId" on
            // Requisitions → "LocationOriginId"); otherwise drop the "Sync" part and
            // PascalCase the first letter.
            var cSharpSyncIdKey = char.ToUpper(syncIdKey[0]) + syncIdKey.Substring(1);
            string cSharpFkPropName;
            // Overrides are keyed by source table plus the PascalCase key.
            if (tableName != null && _pullFkColumnOverrides.TryGetValue((tableName, cSharpSyncIdKey), out var fkOverride))
            {
                cSharpFkPropName = fkOverride;
            }
            else
            {
                // This removes "Sync" case-insensitively wherever it appears. For example,
                // "positionSyncId" becomes "positionId", and then "PositionId" after the next
                // line.
                var fkPropName = syncIdKey.Replace("Sync", "", StringComparison.OrdinalIgnoreCase);
                cSharpFkPropName = char.ToUpper(fkPropName[0]) + fkPropName.Substring(1);
            }
            // The data dictionary uses camelCase, so "PositionId" is written as "positionId".
            var propName = char.ToLower(cSharpFkPropName[0]) + cSharpFkPropName.Substring(1);

            if (syncIdCache.TryGetValue(targetTable, out var lookup) && lookup.TryGetValue(targetSyncId, out var resolvedObj))
            {
                // This overwrites any value the payload already carried under that key.
                data[propName] = resolvedObj;
            }
            else if (misses != null && tableName != null && rowSyncId != Guid.Empty)
            {
                // Miss — value isn't in this pull's cache, queue for drain
                // (only when we have a source table + row identity to attach
                // the resolution to).
                misses.Add(new PendingFkResolution
                {
                    TableName = tableName,
                    RowSyncId = rowSyncId.ToString(),
                    FkColumn = cSharpFkPropName,
                    TargetTable = targetTable,
                    TargetSyncId = targetSyncId.ToString()
                });
            }
        }
    }

    /// <summary>Parse a JSON-shaped FK value into a SyncId Guid. Accepts a Guid,
    /// a JsonElement or any value whose string form is a parseable, non-empty Guid.</summary>
    private static bool TryParseSyncId(object? raw, out Guid syncId)
    {
        syncId = Guid.Empty;
        if (raw == null) return false;
        // A JSON string kind is unquoted through GetString. Other kinds use their raw JSON text,
        // which for a non-Guid will fail to parse.
        string rawStr = raw is JsonElement element
            ? (element.ValueKind == JsonValueKind.String ? element.GetString()! : element.ToString())
            : raw.ToString()!;
        return !string.IsNullOrEmpty(rawStr) && Guid.TryParse(rawStr, out syncId) && syncId != Guid.Empty;
    }

    /// <summary>Map a *SyncId key to the local target table it references, checking
    /// the per-(sourceTable, key) overrides before the general map. Returns null when
    /// the key is unmapped.</summary>
    private string? ResolveTargetTableForSyncIdKey(string? sourceTable, string syncIdKey)
    {
        // Normalize the first character to PascalCase to match the map keys.
        // Per-table overrides win first because some targets are route-by-scope
        // (e.g. ScopeAllocations carries both PersonSyncId and PositionSyncId).
        var key = char.ToUpper(syncIdKey[0]) + syncIdKey.Substring(1);
        // The key was normalised to PascalCase above, so callers may pass "positionSyncId" or
        // "PositionSyncId".
        if (sourceTable != null && _pullTargetTableOverrides.TryGetValue((sourceTable, key), out var overrideTable))
            return overrideTable;
        return _pullSyncIdToTargetTable.TryGetValue(key, out var t) ? t : null;
    }

    /// <summary>Walk a sync batch and gather the referenced SyncId GUIDs grouped
    /// by the local target table each FK key resolves to. Used to scope the
    /// cache seed per batch instead of pre-loading every target table.</summary>
    private Dictionary<string, HashSet<Guid>> CollectReferencedSyncIdsByTarget(
        IEnumerable<SyncEntityData> batch,
        string? sourceTable)
    {
        var result = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in batch)
        {
            if (e.Data == null) continue;
            foreach (var kvp in e.Data)
            {
                var key = kvp.Key;
                // These filters mirror PreResolveForeignKeysInData, so the seeded targets match
                // the lookups it will make.
                if (key.Equals("syncId", StringComparison.OrdinalIgnoreCase)) continue;
                if (!key.EndsWith("SyncId", StringComparison.OrdinalIgnoreCase)) continue;
                if (!TryParseSyncId(kvp.Value, out var sid)) continue;
                var target = ResolveTargetTableForSyncIdKey(sourceTable, key);
                if (target == null) continue;
                if (!result.TryGetValue(target, out var ids))
                {
                    ids = new HashSet<Guid>();
                    result[target] = ids;
                }
                // The HashSet collapses repeated references to the same row, so each SyncId is
                // queried at most once.
                ids.Add(sid);
            }
        }
        return result;
    }

    /// <summary>Seed cache[tableName] with mappings for the supplied SyncIds,
    /// skipping any already cached. Targeted query — keeps memory bounded for
    /// large pulls instead of seeding whole target tables.</summary>
    private async Task SeedSyncIdCacheForReferencesAsync(
        Dictionary<string, Dictionary<Guid, object>> cache,
        string tableName,
        IEnumerable<Guid> syncIds,
        bool isStringId,
        CancellationToken cancellationToken)
    {
        // Defensive: the table name is interpolated into the SQL below, so reject
        // anything that isn't a plain identifier.
        if (!IsSafeIdentifier(tableName)) return;
        // An empty lookup is registered even when the query below later fails. Callers then see a
        // present but incomplete cache entry.
        if (!cache.TryGetValue(tableName, out var lookup))
        {
            lookup = cache[tableName] = new Dictionary<Guid, object>();
        }

        var missing = new List<Guid>();
        foreach (var sid in syncIds)
        {
            if (sid == Guid.Empty) continue;
            if (lookup.ContainsKey(sid)) continue;
            missing.Add(sid);
        }
        // When every SyncId is already cached, no connection or query is made.
        if (missing.Count == 0) return;

        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            // SQLite caps host params at 999 — chunk to keep us comfortably under
            // the limit even when a single batch references thousands of sync rows.
            const int chunkSize = 400;
            // For example, 1000 missing SyncIds are queried in chunks of 400, 400 and 200.
            for (var i = 0; i < missing.Count; i += chunkSize)
            {
                var take = Math.Min(chunkSize, missing.Count - i);
                using var cmd = conn.CreateCommand();
                var paramNames = new string[take];
                for (var k = 0; k < take; k++)
                {
                    // Parameter names restart at $p0 for each chunk because every chunk uses its
                    // own command.
                    paramNames[k] = $"$p{k}";
                    var p = cmd.CreateParameter();
                    p.ParameterName = paramNames[k];
                    p.Value = missing[i + k].ToString();
                    cmd.Parameters.Add(p);
                }
                // Only SyncIds found in the table are added. Absent ones stay uncached and are
                // queried again on the next call.
                cmd.CommandText = $"SELECT \"Id\", \"SyncId\" FROM \"{tableName}\" WHERE \"SyncId\" IN ({string.Join(",", paramNames)})";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var sidStr = reader.GetValue(1)?.ToString();
                    if (sidStr == null || !Guid.TryParse(sidStr, out var sid)) continue;
                    if (isStringId)
                    {
                        var idStr = reader.GetValue(0)?.ToString();
                        if (idStr != null) lookup[sid] = idStr;
                    }
                    else
                    {
                        var idObj = reader.GetValue(0);
                        // NULL Id (orphaned row) is skipped.
                        if (idObj == null || idObj == DBNull.Value) continue;
                        if (int.TryParse(idObj.ToString(), out var idInt)) lookup[sid] = idInt;
                        else if (Guid.TryParse(idObj.ToString(), out var idGuid)) lookup[sid] = idGuid;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scoped SyncId cache seed failed for {Table}", tableName);
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    /// <summary>SQLite identifier safety check. Used to gate every place we
    /// string-interpolate a table or column name into a SQL statement: only
    /// allow ASCII letters, digits, and underscore. Anything else (quotes,
    /// backticks, semicolons, parens, spaces) is rejected.</summary>
    private static bool IsSafeIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The identifier must start with a letter or underscore. For example, "2Tables" and
        // "Org-Units" are both rejected.
        return System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$");
    }

    /// <summary>PRAGMA table_info to list a table's columns. Cached per (tableName)
    /// for the lifetime of this SyncService.</summary>
    private async Task<HashSet<string>> GetTableColumnsAsync(string tableName, CancellationToken cancellationToken)
    {
        // The column set is cached per service lifetime, so columns added to the table later are
        // not seen.
        if (_tableColumnsCache.TryGetValue(tableName, out var cached)) return cached;

        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (IsSafeIdentifier(tableName))
        {
            var conn = _context.Database.GetDbConnection();
            var wasOpen = conn.State == ConnectionState.Open;
            if (!wasOpen) await conn.OpenAsync(cancellationToken);
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"PRAGMA table_info(\"{tableName}\")";
                using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                // PRAGMA table_info column order: cid, name, type, notnull, dflt_value, pk
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Column names are compared case-insensitively through the set's comparer.
                    cols.Add(reader.GetString(1));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PRAGMA table_info failed for {Table}", tableName);
                return cols;
            }
            finally
            {
                if (!wasOpen) await conn.CloseAsync();
            }
        }
        _tableColumnsCache[tableName] = cols;
        return cols;
    }

    /// <summary>Resolve a *SyncId Guid to its local Id via the target table's
    /// SyncId column. One-shot scalar lookup for when the cache doesn't hold
    /// a SyncId that the local DB does have a row for.</summary>
    private async Task<object?> LookupLocalIdBySyncIdAsync(string targetTable, string targetSyncId, CancellationToken cancellationToken)
    {
        if (!IsSafeIdentifier(targetTable)) return null;
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT \"Id\" FROM \"{targetTable}\" WHERE \"SyncId\" = $sid LIMIT 1";
            var p = cmd.CreateParameter();
            p.ParameterName = "$sid";
            p.Value = targetSyncId;
            cmd.Parameters.Add(p);
            var scalar = await cmd.ExecuteScalarAsync(cancellationToken);
            // The raw provider value is returned, not converted to int. No row gives null from
            // ExecuteScalar, and a NULL Id gives null here.
            return scalar == DBNull.Value ? null : scalar;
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

    /// <summary>"PositionId" → "PositionSyncId". Returns null when the column
    /// name doesn't end in "Id".</summary>
    private static string? DeriveSyncIdColumnForFk(string fkColumn)
    {
        // "Id" alone (length 2) yields null. The match is ordinal, so "PositionID" yields null
        // too.
        if (fkColumn.Length <= 2 || !fkColumn.EndsWith("Id", StringComparison.Ordinal)) return null;
        return fkColumn.Substring(0, fkColumn.Length - 2) + "SyncId";
    }

    /// <summary>SELECT a single column from a row identified by SyncId.
    /// Defensive: returns (found: false, ...) on any SQLite error.</summary>
    private async Task<(bool found, bool columnPresent, object? value)> ReadRowColumnBySyncIdAsync(
        string table, string column, string rowSyncId, CancellationToken cancellationToken)
    {
        // An unsafe identifier returns the same shape as a query error: not found.
        if (!IsSafeIdentifier(table) || !IsSafeIdentifier(column)) return (false, false, null);
        var conn = _context.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(cancellationToken);
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT \"{column}\" FROM \"{table}\" WHERE \"SyncId\" = $sid LIMIT 1";
            var p = cmd.CreateParameter();
            p.ParameterName = "$sid";
            p.Value = rowSyncId;
            cmd.Parameters.Add(p);
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            // Here found reports that the query ran, and columnPresent reports whether a row came
            // back. So (true, false, null) means no row has this SyncId.
            if (!await reader.ReadAsync(cancellationToken)) return (true, false, null);
            var raw = reader.GetValue(0);
            // A SQL NULL comes back as null with columnPresent true, which distinguishes it from a
            // missing row.
            return (true, true, raw == DBNull.Value ? null : raw);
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
}
