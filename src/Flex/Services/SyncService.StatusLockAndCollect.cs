/*
 * Prepares and checks sync work for one organization, and turns tracked rows into sync payloads.
 * Two junction types get their SyncId references filled from integer foreign keys. Remote
 * availability is checked through configuration, device registration, a base URL and a health
 * request, and that check feeds the status report along with pending-row counts. Per-organization
 * semaphores kept in _orgSyncLocks stop two syncs for the same org from overlapping. The
 * collectors run queries into keyed lists of SyncEntityData, optionally capped by a BatchTracker
 * shared across calls, and serialize each row by reflection into a camelCase dictionary.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Only the two junction types are handled; any other T returns without changes. Each lookup is
    /// a separate query, and a row that is not found leaves the matching SyncId property as it was.
    /// </summary>
    public async Task PopulateSyncIdReferencesAsync<T>(T entity) where T : class, ISyncable
    {
        // Handle junction tables that only have FK ints, not SyncId references
        if (typeof(T) == typeof(TemplateBuilderPropertyOptionCategory))
        {
            var junction = entity as TemplateBuilderPropertyOptionCategory;
            if (junction != null)
            {
                var option = await _context.TemplateBuilderPropertyOptions.FirstOrDefaultAsync(o => o.Id == junction.TemplateBuilderPropertyOptionId);
                var cat = await _context.ItemCategories.FirstOrDefaultAsync(c => c.Id == junction.CategoryId);
                if (option != null) junction.TemplateBuilderPropertyOptionSyncId = option.SyncId;
                if (cat != null) junction.CategorySyncId = cat.SyncId;
            }
        }
        else if (typeof(T) == typeof(TemplateBuilderGlobalCategory))
        {
            var junction = entity as TemplateBuilderGlobalCategory;
            if (junction != null)
            {
                var tb = await _context.TemplateBuilders.FirstOrDefaultAsync(t => t.Id == junction.TemplateBuilderId);
                var cat = await _context.ItemCategories.FirstOrDefaultAsync(c => c.Id == junction.CategoryId);
                if (tb != null) junction.TemplateBuilderSyncId = tb.SyncId;
                if (cat != null) junction.CategorySyncId = cat.SyncId;
            }
        }
    }

    /// <summary>
    /// Every precondition that fails returns false without touching the network. Any exception from
    /// the request, including cancellation, is logged at debug level and also returns false, so
    /// callers never see a throw from here.
    /// </summary>
    public async Task<bool> IsRemoteAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Check if sync is enabled in configuration
        var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
        if (!syncEnabled)
        {
            return false;
        }

        // Check if device is registered (have API key)
        if (!_deviceRegistrationService.IsDeviceRegistered())
        {
            return false;
        }

        var remoteServerUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(remoteServerUrl))
        {
            return false;
        }

        try
        {
            // Create HttpClient using IHttpClientFactory (proper lifecycle management)
            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            // The factory hands out a new HttpClient per call, so this 5-second timeout affects
            // only this probe.
            httpClient.Timeout = TimeSpan.FromSeconds(5);

            // Try to ping the remote server's health endpoint
            var response = await httpClient.GetAsync($"{remoteServerUrl}/health", cancellationToken);
            // Any non-2xx reply counts as unavailable, just like a network failure.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Remote server health check failed");
            return false;
        }
    }

    /// <summary>
    /// RemoteAvailable can cost up to the 5-second health probe. The pending counts then run one at
    /// a time, because a single DbContext does not allow concurrent queries.
    /// </summary>
    public async Task<SyncStatus> GetSyncStatusAsync(int organizationId, CancellationToken cancellationToken = default)
    {
        var status = new SyncStatus
        {
            SyncEnabled = _configuration.GetValue<bool>("Sync:Enabled"),
            RemoteAvailable = await IsRemoteAvailableAsync(cancellationToken),
            LastSyncUtc = _syncTracker.GetLastSyncTime(organizationId)
        };

        // Check for sync errors from background service
        var allSyncStatus = _syncTracker.GetAllSyncStatus();
        // The error is copied only when the org's last sync failed, so a successful last sync
        // leaves LastSyncError unset.
        if (allSyncStatus.TryGetValue(organizationId, out var orgStatus) && !orgStatus.LastSyncSuccessful)
        {
            status.LastSyncError = orgStatus.LastSyncError;
        }

        // The ten counts are summed into one figure; for example, 3 pending customers plus 2
        // pending jobs and nothing else gives PendingPushCount 5.
        int pendingCount = 0;

        // Count pending entities (IgnoreQueryFilters needed because pending entities may not
        // yet have synced values that match the active org's query filter)
        pendingCount += await _context.Customers.CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.Jobs.CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.Invoices.CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.Items.IgnoreQueryFilters().CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.ItemTemplates.IgnoreQueryFilters().CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.Locations.IgnoreQueryFilters().CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.LocationTransferLogs.CountAsync(x => x.IsPendingSync && x.OrganizationId == organizationId, cancellationToken);
        // Job items, labor items and custom charges carry no org of their own, so they are
        // filtered through their parent Job.
        pendingCount += await _context.JobItems.CountAsync(x => x.IsPendingSync && x.Job.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.LaborItems.CountAsync(x => x.IsPendingSync && x.Job.OrganizationId == organizationId, cancellationToken);
        pendingCount += await _context.CustomCharges.CountAsync(x => x.IsPendingSync && x.Job.OrganizationId == organizationId, cancellationToken);

        status.PendingPushCount = pendingCount;

        return status;
    }

    /// <summary>
    /// Acquires the per-organization sync lock. Only one sync operation per org can run at a time,
    /// preventing the background SyncHostedService and user-triggered sync from colliding.
    /// </summary>
    public async Task<IDisposable> AcquireOrgSyncLockAsync(int organizationId, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The semaphore is created once per org on first request and reused afterwards, with a
        // single slot.
        var orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
        // WaitAsync returns false when the timeout elapses but throws if the token is cancelled
        // first.
        if (!await orgLock.WaitAsync(timeout, cancellationToken))
        {
            throw new TimeoutException($"Failed to acquire sync lock for org {organizationId} within {timeout.TotalSeconds}s");
        }
        // The caller must hold this handle for the whole sync; the slot stays taken until the
        // handle deals with it.
        return new OrgLockHandle(orgLock);
    }

    // ========== Private Helpers ==========

    private async Task CollectEntitiesAsync<T>(Dictionary<string, List<SyncEntityData>> result, string key, IQueryable<T> query, Func<T, Dictionary<string, object?>> serializer, CancellationToken cancellationToken) where T : class, ISyncable
    {
        // The whole query is loaded. An empty result adds no key at all, and a non-empty one
        // replaces any list already stored under the key.
        var entities = await query.ToListAsync(cancellationToken);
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

    private async Task CollectEntitiesWithLimitAsync<T>(Dictionary<string, List<SyncEntityData>> result, string key, IQueryable<T> query, Func<T, Dictionary<string, object?>> serializer, BatchTracker tracker, CancellationToken cancellationToken) where T : class, ISyncable
    {
        // The tracker is shared across calls for one batch. With capacity 100, a first set
        // returning 60 rows leaves 40, so the next query takes at most 40; once it reaches 0,
        // later calls add nothing.
        if (tracker.RemainingCapacity <= 0) return;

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
    /// Uses the runtime type rather than T, so derived-type properties are included. Keys are
    /// case-insensitive, so two properties differing only in case end up as one entry, and the
    /// later one wins.
    /// </summary>
    private Dictionary<string, object?> SerializeEntity<T>(T entity) where T : class
    {
        var dict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        var type = entity.GetType();

        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Skip navigation properties
            if (IsNavigationProperty(prop.PropertyType))
                continue;

            // Skip the local Id field - we sync using SyncId
            // Exception: ApplicationUser, CalculationDependency, and CalculationPropertyReference use standard Id as their SyncId
            if (prop.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)
                && type != typeof(ApplicationUser)
                && type != typeof(CalculationPropertyReference)
                && type != typeof(CalculationDependency))
                continue;

            try
            {
                var value = prop.GetValue(entity);
                // Only the first letter is lowered, so SyncVersion becomes syncVersion. Indexer
                // properties throw from GetValue and are dropped by the catch, as is any getter
                // that throws.
                var name = char.ToLowerInvariant(prop.Name[0]) + prop.Name.Substring(1); // camelCase
                dict[name] = value;
            }
            catch
            {
                // Skip properties that can't be serialized
            }
        }

        return dict;
    }

    /// <summary>
    /// Returns true for every type not listed below, so collections, other entities and unlisted
    /// value types are all treated as navigations and left out of the payload.
    /// </summary>
    private static bool IsNavigationProperty(Type propType)
    {
        // Unwrap nullable types (e.g., DateTime? -> DateTime, int? -> int)
        var underlyingType = Nullable.GetUnderlyingType(propType);
        // For example, int? unwraps to int and DateTime? to DateTime, so nullable scalars pass the
        // checks below like their plain forms.
        if (underlyingType != null)
            propType = underlyingType;

        // Skip primitives and common types
        if (propType.IsPrimitive)
            return false;
        if (propType == typeof(string))
            return false;
        if (propType == typeof(DateTime))
            return false;
        if (propType == typeof(DateTimeOffset))
            return false;
        if (propType == typeof(TimeSpan))
            return false;
        if (propType == typeof(Guid))
            return false;
        if (propType == typeof(decimal))
            return false;
        // byte[] is checked by exact type, so binary columns are kept while other arrays fall
        // through to true.
        if (propType == typeof(byte[]))
            return false;
        if (propType.IsEnum)
            return false;

        // Everything else is probably a navigation property
        return true;
    }
}
