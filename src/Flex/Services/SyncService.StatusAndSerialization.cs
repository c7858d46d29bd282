/*
 * Reports sync status, guards per-organization sync with locks and turns entities into
 * dictionaries for transfer. PopulateSyncIdReferencesAsync copies the SyncId of referenced rows
 * onto two junction types. IsRemoteAvailableAsync checks configuration, device registration and a
 * /health probe, and GetSyncStatusAsync combines that result with tracker state and counts of rows
 * flagged IsPendingSync. The collect helpers query entities and wrap each one as SyncEntityData
 * through a serializer such as SerializeEntity, which reads scalar public properties by
 * reflection; the limited variant draws down a BatchTracker capacity that is shared across its
 * calls.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for synchronizing local data with the remote Flex server.
/// Handles pushing local changes and pulling remote changes.
/// </summary>
public partial class SyncService : ISyncService
{
    /// <inheritdoc/>
    public async Task PopulateSyncIdReferencesAsync<T>(T entity) where T : class, ISyncable
    {
        // The branch is chosen on the static type argument T, not the runtime type, so a junction
        // passed as a base or interface type matches neither branch and nothing is set.
        var entityType = typeof(T);

        if (entityType == typeof(TemplateBuilderPropertyOptionCategory))
        {
            var junction = entity as TemplateBuilderPropertyOptionCategory;
            if (junction != null)
            {
                var option = await _context.TemplateBuilderPropertyOptions
                    .FirstOrDefaultAsync(o => o.Id == junction.TemplateBuilderPropertyOptionId);
                var category = await _context.ItemCategories
                    .FirstOrDefaultAsync(c => c.Id == junction.CategoryId);

                // When a referenced row is missing, the matching SyncId field keeps whatever value
                // it already had.
                if (option != null)
                    junction.TemplateBuilderPropertyOptionSyncId = option.SyncId;
                if (category != null)
                    junction.CategorySyncId = category.SyncId;
            }
        }
        else if (entityType == typeof(TemplateBuilderGlobalCategory))
        {
            var junction = entity as TemplateBuilderGlobalCategory;
            if (junction != null)
            {
                var tb = await _context.TemplateBuilders
                    .FirstOrDefaultAsync(t => t.Id == junction.TemplateBuilderId);
                var category = await _context.ItemCategories
                    .FirstOrDefaultAsync(c => c.Id == junction.CategoryId);

                if (tb != null)
                    junction.TemplateBuilderSyncId = tb.SyncId;
                if (category != null)
                    junction.CategorySyncId = category.SyncId;
            }
        }
    }

    /// <inheritdoc/>
    public async Task<bool> IsRemoteAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Each check returns false before any network call, so disabled sync, an unregistered
        // device or a missing base URL never reaches the server.
        if (!_configuration.GetValue<bool>("Sync:Enabled")) return false;
        if (!_deviceRegistrationService.IsDeviceRegistered()) return false;

        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl)) return false;

        try
        {
            var client = _httpClientFactory.CreateClient("SyncApi");
            // The five-second timeout bounds the probe so a status request does not hang on an
            // unreachable server.
            client.Timeout = TimeSpan.FromSeconds(5);
            var response = await client.GetAsync($"{baseUrl}/health", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout or a cancelled token, is logged at debug level and
            // reported as unavailable rather than thrown.
            _logger.LogDebug(ex, "Remote server health check failed");
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<SyncStatus> GetSyncStatusAsync(int organizationId, CancellationToken cancellationToken = default)
    {
        var status = new SyncStatus
        {
            SyncEnabled = _configuration.GetValue<bool>("Sync:Enabled"),
            RemoteAvailable = await IsRemoteAvailableAsync(cancellationToken),
            LastSyncUtc = _syncTracker.GetLastSyncTime(organizationId)
        };

        // Get detailed sync status from tracker
        var allStatuses = _syncTracker.GetAllSyncStatus();
        // An organization with no tracker entry, or whose last sync succeeded, leaves
        // LastSyncError unset.
        if (allStatuses.TryGetValue(organizationId, out var orgSyncStatus))
        {
            // Expose last sync error for UI display
            if (!orgSyncStatus.LastSyncSuccessful)
            {
                status.LastSyncError = orgSyncStatus.LastSyncError;
            }
        }

        // Count entities pending sync for this organization
        // Note: Global entities are NOT counted - they are synced as part of org processing
        // to prevent double-counting and confusing status reports
        var customersPending = await _context.Customers
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var jobsPending = await _context.Jobs
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var invoicesPending = await _context.Invoices
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // These three counts bypass the context's global query filters, so rows those filters
        // would hide are still counted; the other counts apply the filters.
        var itemsPending = await _context.Items
            .IgnoreQueryFilters()
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var templatesPending = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var locationsPending = await _context.Locations
            .IgnoreQueryFilters()
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var transferLogsPending = await _context.LocationTransferLogs
            .Where(x => x.IsPendingSync && x.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // Child/junction entities
        var jobItemsPending = await _context.JobItems
            .Where(x => x.IsPendingSync && x.Job.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // Labor items and the other child rows are scoped through their parent Job's
        // OrganizationId.
        var laborItemsPending = await _context.LaborItems
            .Where(x => x.IsPendingSync && x.Job.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        var customChargesPending = await _context.CustomCharges
            .Where(x => x.IsPendingSync && x.Job.OrganizationId == organizationId)
            .CountAsync(cancellationToken);

        // Example: 2 customers, 1 job and 3 job items pending, with every other count at zero,
        // gives a PendingPushCount of 6.
        status.PendingPushCount = customersPending + jobsPending + invoicesPending +
            itemsPending + templatesPending + locationsPending +
            transferLogsPending + jobItemsPending + laborItemsPending + customChargesPending;

        return status;
    }

    /// <summary>
    /// Acquires the sync lock for a specific organization, allowing parallel syncing across organizations.
    /// Lock is instance-specific (organization) not global.
    /// </summary>
    public async Task<IDisposable> AcquireOrgSyncLockAsync(int organizationId, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // GetOrAdd keeps one semaphore of count 1 per organization, so syncs for different
        // organizations run in parallel while two syncs for the same organization are serialized.
        var orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
        // WaitAsync returns false when the timeout passes and throws OperationCanceledException
        // when the token is cancelled.
        var acquired = await orgLock.WaitAsync(timeout, cancellationToken);
        if (!acquired)
        {
            throw new TimeoutException($"Failed to acquire sync lock for org {organizationId} within {timeout.TotalSeconds}s");
        }
        // Only a semaphore that was actually acquired is wrapped, and callers receive that handle
        // as an IDisposable.
        return new OrgLockHandle(orgLock);
    }

    /// <summary>
    /// Collects entities without limit (for core tables).
    /// </summary>
    private async Task CollectEntitiesAsync<T>(Dictionary<string, List<SyncEntityData>> result, string key, IQueryable<T> query, Func<T, Dictionary<string, object?>> serializer, CancellationToken cancellationToken) where T : class, ISyncable
    {
        var entities = await query.ToListAsync(cancellationToken);
        // An empty query writes no entry for the key; otherwise any existing list under the key is
        // replaced.
        if (entities.Any())
        {
            result[key] = entities.Select(e => new SyncEntityData
            {
                SyncId = e.SyncId,
                SyncVersion = e.SyncVersion,
                Data = serializer(e)
            }).ToList();
        }
    }

    /// <summary>
    /// Collects entities with shared global limit across all batches.
    /// </summary>
    private async Task CollectEntitiesWithLimitAsync<T>(Dictionary<string, List<SyncEntityData>> result, string key, IQueryable<T> query, Func<T, Dictionary<string, object?>> serializer, BatchTracker tracker, CancellationToken cancellationToken) where T : class, ISyncable
    {
        // With no capacity left, the query is skipped entirely.
        if (tracker.RemainingCapacity <= 0) return;

        // Example: with a remaining capacity of 100 and 40 matching rows, all 40 are taken and
        // capacity drops to 60, so the next call can take at most 60 rows.
        var entities = await query.Take(tracker.RemainingCapacity).ToListAsync(cancellationToken);
        if (entities.Any())
        {
            result[key] = entities.Select(e => new SyncEntityData
            {
                SyncId = e.SyncId,
                SyncVersion = e.SyncVersion,
                Data = serializer(e)
            }).ToList();
            tracker.RemainingCapacity -= entities.Count;
        }
    }

    /// <summary>
    /// Serializes the scalar properties of an entity into a dictionary keyed by camel-cased property name.
    /// The Id property is left out except for entity types whose Id is synced.
    /// </summary>
    private Dictionary<string, object?> SerializeEntity<T>(T entity) where T : class
    {
        // Because the comparer ignores case, two properties whose names differ only in case share
        // one key, and the one read later overwrites the earlier value.
        var data = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // The runtime type is used, so properties declared on a derived type are included and the
        // Id exception below matches only those exact types.
        var entityType = entity.GetType();

        foreach (var property in entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (IsNavigationProperty(property.PropertyType))
                continue;

            // Id is kept only for ApplicationUser, CalculationPropertyReference and
            // CalculationDependency; every other type sends its data without the local Id.
            if (property.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                && entityType != typeof(ApplicationUser)
                && entityType != typeof(CalculationPropertyReference)
                && entityType != typeof(CalculationDependency))
                continue;

            try
            {
                // Indexers and getters that throw raise an exception here, and the catch below
                // drops that property from the result.
                var value = property.GetValue(entity);
                // Only the first letter is lowered, for example SyncId becomes syncId and
                // OrganizationId becomes organizationId.
                var key = char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
                data[key] = value;
            }
            catch
            {
                // Skip properties that cannot be read
            }
        }

        return data;
    }

    /// <summary>
    /// Returns true when the type is not a scalar value (primitive, string, date/time, Guid, decimal, byte array or enum).
    /// </summary>
    private static bool IsNavigationProperty(Type propType)
    {
        // Nullable value types are unwrapped first, so int? and DateTime? are judged the same way
        // as int and DateTime.
        var underlying = Nullable.GetUnderlyingType(propType);
        if (underlying != null)
            propType = underlying;

        // IsPrimitive covers types such as int, bool, double and char but not decimal, which is
        // why decimal is checked separately.
        if (propType.IsPrimitive) return false;
        if (propType == typeof(string)) return false;
        if (propType == typeof(DateTime)) return false;
        if (propType == typeof(DateTimeOffset)) return false;
        if (propType == typeof(TimeSpan)) return false;
        if (propType == typeof(Guid)) return false;
        if (propType == typeof(decimal)) return false;
        if (propType == typeof(byte[])) return false;
        if (propType.IsEnum) return false;

        // Every other type, including collections, classes and structs not listed above, counts as
        // navigation and is left out of the serialized data.
        return true;
    }
}
