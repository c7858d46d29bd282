using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for synchronizing data between branch stores and the main server
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Per-batch existence cache for pull apply. Loads, in chunks of 400 SyncIds, every existing
    /// row of the batch's entity type whose SyncId is in the batch, so that
    /// FindExistingForPullAsync consults this dictionary instead of issuing a per-row
    /// FirstOrDefaultAsync.
    /// </summary>
    private async Task PrewarmExistingEntitiesAsync(
        string entityType,
        List<SyncEntityData> entityList,
        CancellationToken cancellationToken)
    {
        // Reset any prior prewarm so the next batch starts clean.
        _pullExistingBySyncId = null;
        // Both fields are cleared before anything can fail, so an early return or an exception
        // leaves FindExistingForPullAsync on the per-row path instead of a dictionary from an
        // earlier batch of another type.
        _pullExistingEntityType = null;

        // Any failure in metadata lookup or the reflective call is caught below and turns into
        // per-row lookups.
        try
        {
            // The entityType string is a table name (e.g. "Orders"); resolve the CLR type from
            // EF metadata rather than assuming a fixed BaseEntity namespace, so derived entity
            // types are prewarmed and the write path can target them.
            var tableName = GetTableNameFromEntityType(entityType);
            if (tableName == null)
                return;
            var clrType = _context.Model.GetEntityTypes()
                .FirstOrDefault(et => string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
                ?.ClrType;
            // Only ISyncable types can be prewarmed, because PrewarmExistingGenericAsync
            // constrains TEntity to ISyncable; any other type returns here and later lookups use
            // per-row queries.
            if (clrType == null || !typeof(ISyncable).IsAssignableFrom(clrType))
                return;

            // Guid.Empty is left out of the prewarm, and FindExistingForPullAsync also skips the
            // dictionary for Guid.Empty, so such rows always go to the per-row query. Distinct
            // keeps a repeated SyncId from being queried twice.
            var syncIds = entityList
                .Select(e => e.SyncId)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToList();
            if (syncIds.Count == 0)
                return;

            // Reflection-driven since we don't have a static DbSet<T> here; the generic
            // helper queries the SyncIds in chunks of 400.
            _pullExistingBySyncId = await (Task<Dictionary<Guid, ISyncable>>)typeof(SyncService)
                .GetMethod(nameof(PrewarmExistingGenericAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(clrType)
                .Invoke(this, new object[] { syncIds, cancellationToken })!;
            // The type is set only after the dictionary loads, so the fast path is used only for
            // the exact CLR type that was prewarmed.
            _pullExistingEntityType = clrType;
        }
        catch (Exception ex)
        {
            // A failed prewarm costs only speed: the fields stay null and every row is looked up
            // one at a time.
            _logger.LogDebug(ex, "Existence prewarm unavailable for {EntityType}; using per-row lookups", entityType);
            _pullExistingBySyncId = null;
            _pullExistingEntityType = null;
        }
    }

    /// <summary>
    /// Generic helper for PrewarmExistingEntitiesAsync — uses DbContext.Set&lt;TEntity&gt;()
    /// so it works on any TEntity without needing access to a static DbSet.
    /// </summary>
    private async Task<Dictionary<Guid, ISyncable>> PrewarmExistingGenericAsync<TEntity>(
        List<Guid> syncIds,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable
    {
        var dict = new Dictionary<Guid, ISyncable>(syncIds.Count);
        // SyncIds are queried 400 at a time, which keeps each IN list bounded. For example, 1,000
        // ids give three queries of 400, 400 and 200.
        for (int i = 0; i < syncIds.Count; i += 400)
        {
            var slice = syncIds.Skip(i).Take(400).ToList();
            // IgnoreQueryFilters makes soft-deleted rows count as existing, the same as on the
            // slow path, so a deleted row is updated instead of being inserted again.
            var rows = await _context.Set<TEntity>()
                .IgnoreQueryFilters()
                .Where(e => slice.Contains(e.SyncId))
                .ToListAsync(cancellationToken);
            foreach (var row in rows)
                dict[row.SyncId] = row;
        }
        return dict;
    }

    /// <summary>
    /// Single chokepoint for "is there an existing entity with this SyncId, ignoring the
    /// soft-delete query filter?". Consults the per-batch prewarm dictionary when available —
    /// eliminates per-row DB queries on the pull hot path. Falls back to the per-row query
    /// when the prewarm couldn't run or covers a different entity type.
    /// </summary>
    /// <remarks>
    /// <b>Never</b> call <c>_context.Set&lt;X&gt;().FirstOrDefaultAsync</c> directly in a pull
    /// path without ignoring query filters: a soft-deleted row silently fails to match and the
    /// caller's Add-branch tries to insert a duplicate row.
    /// </remarks>
    private async Task<TEntity?> FindExistingForPullAsync<TEntity>(
        DbSet<TEntity> dbSet,
        Guid syncId,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable
    {
        // Fast path: prewarm dictionary covers the current entity type.
        if (syncId != Guid.Empty
            && _pullExistingEntityType == typeof(TEntity)
            && _pullExistingBySyncId != null)
        {
            // A miss in the prewarm dictionary returns null without querying, because the prewarm
            // already loaded every row of this type whose SyncId is in the batch, soft-deleted
            // rows included.
            return _pullExistingBySyncId.TryGetValue(syncId, out var entity) ? (TEntity)entity : null;
        }

        // Slow path: per-row query.
        return await dbSet.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.SyncId == syncId, cancellationToken);
    }

    /// <summary>
    /// Applies an entity with explicit FK resolution (handles naming mismatches between the sync field and the FK property).
    /// </summary>
    private async Task<bool> ApplyEntityWithFKsAsync<TEntity>(
        SyncEntityData entityData,
        DbSet<TEntity> dbSet,
        (string GuidField, string IntIdField, object DbSet)[] fkMappings,
        CancellationToken cancellationToken)
        where TEntity : class, ISyncable, new()
    {
        var existing = await FindExistingForPullAsync(dbSet, entityData.SyncId, cancellationToken);

        var data = entityData.Data;
        var resolvedFKs = await ResolveEntityFKsAsync(data, fkMappings, cancellationToken);

        if (existing != null)
        {
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // MapDataToEntity runs before the resolved keys are applied, so the resolved local ids
            // replace whatever it mapped into those properties.
            MapDataToEntity(data, existing);

            var entityType = typeof(TEntity);
            foreach (var (prop, val) in resolvedFKs)
            {
                var pi = entityType.GetProperty(prop);
                // A key whose property is missing or read-only on TEntity is skipped without an
                // error. A null result is still written, so an unresolved sync id clears a
                // nullable key.
                if (pi != null && pi.CanWrite) pi.SetValue(existing, val);
            }
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new TEntity();
            MapDataToEntity(data, entity);

            var entityType = typeof(TEntity);
            foreach (var (prop, val) in resolvedFKs)
            {
                var pi = entityType.GetProperty(prop);
                if (pi != null && pi.CanWrite) pi.SetValue(entity, val);
            }

            // SyncId is set only on new rows; an existing row already matched on it.
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            dbSet.Add(entity);
        }
        return true;
    }

    /// <summary>
    /// Resolves sync-ID FKs for an entity. Uses pre-built cache if available (O(1)),
    /// otherwise falls back to per-entity DB lookups.
    /// </summary>
    private async Task<Dictionary<string, int?>> ResolveEntityFKsAsync(
        Dictionary<string, object> data,
        (string GuidField, string IntIdField, object DbSet)[] fkMappings,
        CancellationToken cancellationToken)
    {
        var resolvedFKs = new Dictionary<string, int?>();
        foreach (var (guidField, intIdField, dbSetObj) in fkMappings)
        {
            var syncId = GetGuidFromData(data, guidField);
            // A field that is absent or does not parse as a Guid adds no entry, so that key is
            // left untouched on the entity, while a parsed id that fails to resolve adds null.
            if (syncId.HasValue)
            {
                // The DbSet is passed as object, so its entity type comes from the single generic
                // argument of its runtime type; IgnoreQueryFilters and ResolveSyncIdToLocalIdAsync
                // are then invoked through reflection for that type.
                var entityType = dbSetObj.GetType().GetGenericArguments()[0];

                // Try cache first
                if (_pullSyncIdCache != null)
                {
                    var tableName = _context.Model.FindEntityType(entityType)?.GetTableName();
                    // The cache is keyed by table name and then by SyncId. Only an int hit is
                    // used; any other cached value falls through to the database query.
                    if (tableName != null && _pullSyncIdCache.TryGetValue(tableName, out var entityCache)
                        && entityCache.TryGetValue(syncId.Value, out var cachedId) && cachedId is int intCachedId)
                    {
                        resolvedFKs[intIdField] = intCachedId;
                        continue;
                    }
                }

                var ignoreFiltersMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
                    .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters) && m.GetParameters().Length == 1)
                    .MakeGenericMethod(entityType);
                var queryable = ignoreFiltersMethod.Invoke(null, [dbSetObj]);

                var resolveMethod = typeof(SyncService)
                    .GetMethod(nameof(ResolveSyncIdToLocalIdAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(entityType);
                resolvedFKs[intIdField] = await (Task<int?>)resolveMethod.Invoke(this, [syncId, queryable, cancellationToken])!;
            }
        }
        return resolvedFKs;
    }
}
