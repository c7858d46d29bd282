/*
 * Applies one pulled entity to the local database, updating the row matched by its sync id or
 * adding a new one, after turning its GUID foreign keys into local ids. Foreign keys are resolved
 * before the version check, so a stale record still pays for those lookups. The method only tracks
 * changes in the DbSet and never saves them. The file also finds the latest sync time across
 * customers and jobs, and copies the list of syncable type names.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Handles client-server synchronization for hybrid (online/offline) clients.
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Applies a single entity with FK resolution.
    /// </summary>
    private async Task<bool> ApplyEntityWithFKsAsync<TEntity>(
        SyncEntityData entityData,
        DbSet<TEntity> dbSet,
        (string dtoProperty, string modelProperty, object entityType)[] fkMappings,
        (string dtoProperty, string modelProperty)[] userFkMappings,
        CancellationToken cancellationToken) where TEntity : class, ISyncable, new()
    {
        var existing = await FindExistingForPullAsync(dbSet, entityData.SyncId, cancellationToken);
        var data = entityData.Data;

        // Resolve FK guids → local ints
        var resolvedFKs = await ResolveEntityFKsAsync(data, fkMappings, cancellationToken);

        // Resolve user FK guids → local string IDs
        var resolvedUserFKs = new Dictionary<string, string?>();
        // A user mapping whose GUID is missing from the data is skipped, so the property is left
        // as it was. A GUID that resolves to null is stored and then written, which clears the
        // link.
        foreach (var (dtoProperty, modelProperty) in userFkMappings)
        {
            var guid = GetGuidFromData(data, dtoProperty);
            if (guid.HasValue)
            {
                resolvedUserFKs[modelProperty] = await ResolveUserSyncIdToLocalIdAsync(guid, cancellationToken);
            }
        }

        if (existing != null)
        {
            // A stale version returns false before anything is written, and the FK lookups already
            // done are thrown away.
            if (ShouldSkipStaleVersion(entityData.SyncVersion, existing.SyncVersion))
            {
                return false;
            }

            // Plain fields are mapped first, so the resolved foreign keys written below override
            // any value the mapping gave the same properties.
            MapDataToEntity(data, existing);

            // Apply resolved FKs (using reflection to set by property name)
            var entityType = typeof(TEntity);
            foreach (var (propName, id) in resolvedFKs)
            {
                // A property name that is not found, or has no setter, is silently ignored.
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(existing, id);
                }
            }

            foreach (var (propName, id) in resolvedUserFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(existing, id);
                }
            }

            // These stamps record that the row now matches the pulled version, so it is not sent
            // back as a pending change.
            existing.SyncVersion = entityData.SyncVersion;
            existing.LastSyncedUtc = DateTime.UtcNow;
            existing.IsPendingSync = false;
        }
        else
        {
            var entity = new TEntity();
            MapDataToEntity(data, entity);

            // Apply resolved FKs
            var entityType = typeof(TEntity);
            foreach (var (propName, id) in resolvedFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(entity, id);
                }
            }

            foreach (var (propName, id) in resolvedUserFKs)
            {
                var prop = entityType.GetProperty(propName);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(entity, id);
                }
            }

            // The sync id comes from the envelope and is set after mapping, so it matches the id
            // used for the lookup.
            entity.SyncId = entityData.SyncId;
            entity.SyncVersion = entityData.SyncVersion;
            entity.LastSyncedUtc = DateTime.UtcNow;
            entity.IsPendingSync = false;
            dbSet.Add(entity);
        }

        return true;
    }

    /// <summary>
    /// Gets the most recent sync time across customers and jobs.
    /// Returns null if no entities have ever been synced.
    /// </summary>
    private async Task<DateTime?> GetLastSyncTimeAsync(CancellationToken cancellationToken)
    {
        var times = new List<DateTime?>();
        // Casting to DateTime? makes MaxAsync return null on an empty table instead of throwing.
        times.Add(await _context.Customers.Where(c => c.LastSyncedUtc != null).MaxAsync(c => (DateTime?)c.LastSyncedUtc, cancellationToken));
        times.Add(await _context.Jobs.Where(j => j.LastSyncedUtc != null).MaxAsync(j => (DateTime?)j.LastSyncedUtc, cancellationToken));
        // Nulls are dropped before Max. For example, customers at 10:00 and no synced jobs gives
        // 10:00, and two empty tables give null.
        return times.Where(t => t.HasValue).Max();
    }

    /// <summary>
    /// Returns all syncable entity type names (for full reset).
    /// </summary>
    private List<string> GetAllEntityTypeNames() => AllEntityTypeNames.ToList();
}
