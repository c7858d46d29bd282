using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Client-side sync service that handles PUSH and PULL operations
/// Uses SyncId for conflict resolution and tracks synced entity types
/// </summary>
public partial class SyncService : ISyncService
{
    private readonly ApplicationDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SyncService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceRegistrationService _deviceRegistrationService;
    private readonly IOrganizationSyncTracker _syncTracker;
    private readonly ITenantContext _tenantContext;
    private Dictionary<string, Dictionary<Guid, object>>? _pullSyncIdCache;
    private Dictionary<Guid, ISyncable>? _pullExistingBySyncId;
    private Type? _pullExistingEntityType;

    private const int SYNC_BATCH_SIZE = 50;
    private readonly IWebhookEmitter? _webhookEmitter;

    private readonly ISyncCatchupTracker _catchupTracker;
    private bool _catchupAcceptEqual;
    private bool _forceApplyOverwrite;

    // Code the server puts in FailedEntities[].Error when a push is
    // rejected deliberately by a state machine (not a conflict or transient
    // error). See HandleIllegalTransitionFailuresAsync.
    public const string IllegalTransitionCode = "illegal_transition";

    public static SyncProgress? GetSyncProgress(int organizationId)
    {
        // Returns null when no sync has recorded progress for this organization.
        return _syncProgress.TryGetValue(organizationId, out SyncProgress? progress) ? progress : null;
    }

    /// <summary>
    /// Holds (org, entity type, deferred query) entries. The query is a Func, so it runs only when
    /// the emit happens.
    /// </summary>
    private readonly List<(int OrganizationId, string EntityType, Func<object?> Query)> _pendingWebhookEmits = new();

    /// <summary>
    /// Column names are compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _tableColumnsCache
        = new(StringComparer.OrdinalIgnoreCase);

    public SyncService(
        ApplicationDbContext context,
        IConfiguration configuration,
        ILogger<SyncService> logger,
        IHttpClientFactory httpClientFactory,
        IDeviceRegistrationService deviceRegistrationService,
        IOrganizationSyncTracker syncTracker,
        ITenantContext tenantContext,
        ISyncCatchupTracker catchupTracker,
        IWebhookEmitter? webhookEmitter = null)
    {
        _context = context;
        _configuration = configuration;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _deviceRegistrationService = deviceRegistrationService;
        _syncTracker = syncTracker;
        _tenantContext = tenantContext;
        _catchupTracker = catchupTracker;
        _webhookEmitter = webhookEmitter;
    }

    /// <summary>
    /// Determines whether an incoming row with the given <paramref name="incomingVersion"/>
    /// should be skipped because the local row is already newer.
    /// </summary>
    private bool ShouldSkipStaleVersion(int incomingVersion, int existingVersion)
    {
        // Force-apply overrides both version rules, so even an older incoming row replaces the
        // local one.
        if (_forceApplyOverwrite) return false;
        // In catch-up mode an equal version is applied and only a strictly older one is skipped.
        // Otherwise equal counts as stale. For example, incoming 5 against local 5 is applied
        // during catch-up and skipped in normal mode.
        return _catchupAcceptEqual
            ? incomingVersion < existingVersion
            : incomingVersion <= existingVersion;
    }

    /// <summary>
    /// Pushes locally modified entities to the remote server
    /// </summary>
    public async Task<SyncResult> PushChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default)
    {
        // The public overload never yields the org lock between batches.
        return await PushChangesAsync(organizationId, userId, yieldOrgLockBetweenBatches: false, cancellationToken);
    }

    /// <summary>
    /// Releases the org lock for one turn so other callers waiting on the
    /// same organization can acquire it, then takes it back.
    /// </summary>
    private async Task YieldOrgLockAsync(int organizationId, CancellationToken cancellationToken)
    {
        // GetOrAdd keeps this working even if no lock was ever created for the org. Release
        // assumes the caller already holds the lock. Without that, the semaphore's count would go
        // past its maximum of 1 and SemaphoreSlim throws.
        SemaphoreSlim? orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
        orgLock.Release();
        // Gives waiters a chance to run and take the lock before this caller waits on it again.
        await Task.Yield();
        // If cancellation fires here, the method throws without the lock held. Callers must not
        // release it a second time.
        await orgLock.WaitAsync(cancellationToken);
    }

    private async Task<SyncResult> PushChangesAsync(int organizationId, string userId, bool yieldOrgLockBetweenBatches, CancellationToken cancellationToken)
    {
        _logger.LogInformation("=== PushChangesAsync STARTED for org {OrgId}, user {UserId} ===", organizationId, userId);
        
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var result = new SyncResult();
        
        try
        {
            // Check if remote is available
            if (!await IsRemoteAvailableAsync(cancellationToken))
            {
                result.Success = false;
                result.Errors.Add("Remote server is not available or sync is disabled");
                return result;
            }

            _logger.LogInformation("Starting push sync for organization {OrgId}, user {UserId}...", organizationId, userId);

            // Get current device registration info
            var registration = _deviceRegistrationService.GetRegistrationInfo();
            // Without a registration there is no device id or API token, so nothing can be sent.
            if (registration == null)
            {
                result.Success = false;
                result.Errors.Add("Device is not registered");
                return result;
            }

            // Get user email for logging on server
            var userEmail = await _context.Users
                .Where(u => u.Id == userId)
                .Select(u => u.Email)
                .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

            // Get organization SyncId for data mutation log tracking
            var orgSyncId = await _context.Organizations
                .Where(o => o.Id == organizationId)
                .Select(o => o.SyncId)
                .FirstOrDefaultAsync(cancellationToken);

            // Subscription read-only gate
            if (Billing.OrgBillingRules.IsReadOnly(
                await _context.Organizations.Where(o => o.Id == organizationId)
                    .Select(o => o.BillingStatus).FirstOrDefaultAsync(cancellationToken)))
            {
                _logger.LogInformation("Push skipped for org {OrgId}: subscription suspended (read-only)", organizationId);
                result.Success = false;
                // A machine-readable code rather than a message, so callers can spot a suspended
                // org.
                result.Errors.Add("org_suspended");
                return result;
            }

            // Loop through batches until all pending changes are synced
            int batchNumber = 0;
            // Null on the first batch, so the loop-breaker cannot fire until two batches have been
            // collected.
            HashSet<(Guid SyncId, int SyncVersion)>? previousBatch = null;

            while (true)
            {
                batchNumber++;
                
                // Collect pending changes (batch size to avoid huge payloads on first push with 4,000+ entities)
                var pendingEntities = await CollectPendingEntitiesAsync(organizationId, cancellationToken, SYNC_BATCH_SIZE);

                // Client loop-breaker. If this batch holds only the
                // (entity, version) pairs the previous one already sent, the
                // server did not accept them. No progress is possible by
                // re-sending, so we stop instead of looping endlessly.
                var batchKeys = pendingEntities.Values
                    .SelectMany(l => l)
                    .Select(e => (e.SyncId, e.SyncVersion))
                    .ToHashSet();
                // Stops only when this batch is non-empty and every (SyncId, SyncVersion) pair in
                // it was also in the previous batch. A row re-edited locally gets a new version
                // and counts as progress, so it is never treated as a stall.
                if (batchKeys.Count > 0 && previousBatch != null && batchKeys.IsSubsetOf(previousBatch))
                {
                    _logger.LogError(
                        "Push batch {BatchNumber} for org {OrgId} contains only the {Count} row(s) batch {PreviousBatch} already sent and the server did not accept. Stopping to avoid an infinite push loop; see the conflict/failure warnings above.",
                        batchNumber, organizationId, batchKeys.Count, batchNumber - 1);
                    result.Success = false;
                    result.Errors.Add($"Push stalled: {batchKeys.Count} row(s) were rejected by the server twice in a row");
                    break;
                }
                // Assigned before the empty-batch check. On an empty batch the loop breaks right
                // after, so the value is never read again.
                previousBatch = batchKeys;
                
                // An empty batch ends the loop successfully. On the first pass it means there was
                // nothing to push at all.
                if (pendingEntities.Count == 0)
                {
                    // No more pending changes - we're done
                    if (batchNumber == 1)
                    {
                        _logger.LogInformation("No pending changes to push for organization {OrgId}", organizationId);
                    }
                    else
                    {
                        _logger.LogInformation("Completed all {BatchCount} batches for organization {OrgId}", batchNumber - 1, organizationId);
                    }
                    result.Success = true;
                    break;
                }
                
                int batchEntityCount = pendingEntities.Values.Sum(list => list.Count);
                _logger.LogInformation("Push batch {BatchNumber}: {EntityCount} entities for organization {OrgId}", 
                    batchNumber, batchEntityCount, organizationId);

                // Create push request
                var pushRequest = new SyncPushRequest
                {
                    DeviceId = registration.DeviceId,
                    OrganizationId = organizationId,
                    UserId = userId,
                    UserEmail = userEmail,
                    OrganizationSyncId = orgSyncId,
                    LastSyncedUtc = _syncTracker.GetLastSyncTime(organizationId),
                    Entities = pendingEntities
                };

                var pushResponse = await SendPushRequestAsync(pushRequest, registration.ApiToken, cancellationToken);

                // Only a whole-request failure ends the loop here. Per-row failures and conflicts
                // are handled below, and the loop goes on.
                if (!pushResponse.Success)
                {
                    // The push was rejected outright - stop looping.
                    result.Success = false;
                    result.Errors.Add(pushResponse.Error ?? "Push failed");
                    _logger.LogError("Batch {BatchNumber} failed: {Error}", batchNumber, pushResponse.Error);
                    break;
                }

                // Counts only rows the server reports as accepted, not the batch size.
                result.EntitiesPushed += pushResponse.Accepted;
                _logger.LogInformation("Push response: Accepted={Accepted}, SuccessfulSyncIds.Count={Count}, SuccessfulSyncIds is null={IsNull}", 
                    pushResponse.Accepted, pushResponse.SuccessfulSyncIds?.Count ?? 0, pushResponse.SuccessfulSyncIds == null);

                // When the server lists accepted SyncIds, only those rows are marked synced.
                // A server that sends no list marks the whole batch synced; an empty list marks none.
                if (pushResponse.SuccessfulSyncIds?.Any() == true)
                {
                    await MarkEntitiesAsSyncedByIdsAsync(pushResponse.SuccessfulSyncIds, pendingEntities, cancellationToken);
                }
                else if (pushResponse.SuccessfulSyncIds == null)
                {
                    await MarkEntitiesAsSyncedAsync(pendingEntities, cancellationToken);
                }

                // Update local entities with resolved FK syncIds from server
                if (pushResponse.ResolvedFkSyncIds?.Any() == true)
                {
                    // Runs after marking, so foreign-key SyncIds the server resolved are written
                    // onto the rows just sent.
                    await UpdateLocalEntitiesWithResolvedFkSyncIdsAsync(pushResponse.ResolvedFkSyncIds, pendingEntities, cancellationToken);
                }

                // Use server's FailedEntities list which includes specific error messages
                if (pushResponse.FailedEntities?.Any() == true)
                {
                    foreach (var failure in pushResponse.FailedEntities)
                    {
                        result.FailedEntities.Add(failure);
                        _logger.LogWarning("Entity sync failed: {EntityType} {SyncId}: {Error}", 
                            failure.EntityType, failure.SyncId, failure.Error);
                    }

                    // Illegal-transition rejections: fetch the rejected
                    // jobs' rows from the server and let them be handled locally.
                    await HandleIllegalTransitionFailuresAsync(
                        pushResponse.FailedEntities,
                        (ids, ct) => FetchEntitiesBySyncIdAsync("Jobs", ids, registration, userEmail, orgSyncId, ct),
                        cancellationToken);
                }

                // Handle conflicts
                if (pushResponse.Conflicts?.Any() == true)
                {
                    // Counts every reported conflict, even ones the handler may not manage to
                    // resolve.
                    result.ConflictsDetected += pushResponse.Conflicts.Count;
                    await HandleServerWinsConflictsAsync(pushResponse.Conflicts,
                        (table, ids, ct) => FetchEntitiesBySyncIdAsync(table, ids, registration, userEmail, orgSyncId, ct),
                        result, cancellationToken);
                }

                _logger.LogInformation("Batch {BatchNumber} completed: pushed {Count} entities", 
                    batchNumber, pushResponse.Accepted);

                // Yield the org lock so other requests can acquire it between batches.
                if (yieldOrgLockBetweenBatches)
                {
                    await YieldOrgLockAsync(organizationId, cancellationToken);
                }
            }
            
            _logger.LogInformation("Push sync completed for org {OrgId}. Pushed {Count} entities total, {Conflicts} conflicts",
                organizationId, result.EntitiesPushed, result.ConflictsDetected);

            // Tell the server the push phase of this sync is closed.
            if (result.Success && result.EntitiesPushed > 0)
            {
                await SendFinalizePushAsync(userEmail, orgSyncId, registration.ApiToken, cancellationToken);
            }
        }
        catch (DeviceRevokedException ex)
        {
            // The server rejected the device's API key - abort the push.
            _logger.LogError("Push sync aborted for org {OrgId}: {Message}", organizationId, ex.Message);
            result.Success = false;
            result.Errors.Add(ex.Message);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during push sync for org {OrgId}", organizationId);
            result.Success = false;
            result.Errors.Add($"Network error: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Push sync failed for org {OrgId}", organizationId);
            result.Success = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so Duration is always set.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Pulls changes from the remote server
    /// </summary>
    public async Task<SyncResult> PullChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default)
    {
        return await PullChangesAsync(organizationId, userId, false, cancellationToken);
    }
}
