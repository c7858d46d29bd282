/*
 * Pushes an organization's pending local changes to the remote sync server in batches, and reports
 * counts, conflicts, per-row failures and errors in a SyncResult. The push path checks remote
 * availability, device registration and billing state, then loops: send ledger entries, collect up
 * to SYNC_BATCH_SIZE pending rows, post them, and apply the server's answer by marking rows
 * synced, storing resolved FK sync ids, handling illegal-transition rejections and overwriting
 * local rows where the server wins. Per-instance fields hold the pull caches and the catch-up and
 * repair flags that ShouldSkipStaleVersion reads. The public entry points call private overloads
 * with lock-yielding turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using ExcelDataReader;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Billing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using System.IO.Compression;

namespace Flex.Services
{
    public partial class SyncService : ISyncService
    {
        private readonly ApplicationDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SyncService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IDeviceRegistrationService _deviceRegistrationService;
        private readonly IOrganizationSyncTracker _syncTracker;
        private readonly ITenantContext _tenantContext;
        // Per-pull-call memoization of sync_id → local_id lookups.
        // Each cache maps sync_id → local_id for one referenced parent table,
        // so foreign keys are resolved without one SQL query per
        // (FK column × entity).
        private Dictionary<string, Dictionary<Guid, object>> _pullSyncIdCache;
        // Per-pull-call cache of existing local entities by sync_id for the
        // current entity type.
        private Dictionary<Guid, ISyncable> _pullExistingBySyncId;
        private Type _pullExistingEntityType; // type _pullExistingBySyncId was loaded for
        /// <summary>
        /// Limits each push request, not the whole push: the loop keeps collecting and sending
        /// batches of this size until nothing is pending.
        /// </summary>
        private const int SYNC_BATCH_SIZE = 50;
        private readonly IWebhookEmitter _webhookEmitter;
        private readonly ISyncCatchupTracker _catchupTracker;

        // Catch-up mode: when true the pull accepts EQUAL SyncVersion, because
        // a reinstall's first sync starts at 0 — refusing equal versions
        // strands the org at "0 entities".
        private bool _catchupAcceptEqual;

        // Repair mode: incoming rows are applied regardless of version.
        private bool _forceApplyOverwrite;

        public const string IllegalTransitionCode = "illegal_transition";
        internal const string UserNotFoundCode = "user_not_found";
        private const int LedgerEntriesPerCall = 500;
        /// <summary>
        /// Starts with a space and AND so it can be appended to an existing SQL WHERE clause.
        /// </summary>
        internal const string JobUpdateTombstoneGuard = " AND \"UpdateType\" = 12";

        public static SyncProgress GetSyncProgress(int organizationId)
        {
            // Returns null when no progress entry exists for the organization.
            return _syncProgress.TryGetValue(organizationId, out var progress) ? progress : null;
        }

        private readonly List<(int, string, Func<object>)> _pendingWebhookEmits = new List<(int, string, Func<object>)>();
        /// <summary>
        /// Case-insensitive keys, so table names that differ only in letter case share one cached
        /// column set.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _tableColumnsCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The webhook emitter is optional and stays null when not supplied.
        /// </summary>
        public SyncService(ApplicationDbContext context, IConfiguration configuration, ILogger<SyncService> logger, IHttpClientFactory httpClientFactory, IDeviceRegistrationService deviceRegistrationService, IOrganizationSyncTracker syncTracker, ITenantContext tenantContext, ISyncCatchupTracker catchupTracker, IWebhookEmitter webhookEmitter = null)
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
        /// Whether an incoming version should be discarded as stale against
        /// what the DB already holds.
        ///
        /// Normal mode (both flags false):  skip when incoming &lt;= existing
        ///   — equal versions must not be reprocessed.
        /// Catch-up mode (_catchupAcceptEqual): skip only when incoming &lt;
        ///   existing — a reinstall pulls its first batch at 0, and refusing
        ///   equal versions would strand the org at "0 entities".
        /// ForceApply (repair): always apply, even when incoming &lt;= existing.
        /// </summary>
        private bool ShouldSkipStaleVersion(int incomingVersion, int existingVersion)
        {
            // Example: incoming 0 against existing 0 is skipped in normal mode and applied in
            // catch-up mode; incoming 3 against existing 5 is skipped in both unless repair mode
            // is on.
            if (_forceApplyOverwrite)
                return false;
            return _catchupAcceptEqual
                ? incomingVersion < existingVersion
                : incomingVersion <= existingVersion;
        }

        public Task<SyncResult> PushChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default)
        {
            // Public callers never yield the org lock between batches.
            return PushChangesAsync(organizationId, userId, false, cancellationToken);
        }

        /// <summary>
        /// Precondition: the caller already holds this organization's lock; it is released, the
        /// task yields so other waiters on the same org get a chance to acquire it, and then it is
        /// taken again before returning.
        /// </summary>
        private async Task YieldOrgLockAsync(int organizationId, CancellationToken cancellationToken)
        {
            var orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
            orgLock.Release();
            await Task.Yield();
            await orgLock.WaitAsync(cancellationToken);
        }

        private async Task<SyncResult> PushChangesAsync(
            int organizationId,
            string userId,
            bool yieldOrgLockBetweenBatches,
            CancellationToken cancellationToken)
        {
            _logger.LogInformation(
                "=== PushChangesAsync STARTED for org {OrgId}, user {UserId} ===",
                organizationId, userId);

            // Duration is written in the outer finally, so early returns and caught exceptions
            // still report elapsed time.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = new SyncResult();

            try
            {
                try
                {
                // Each early-exit check returns with Success false and one error message, before
                // any data is read or sent.
                if (!await IsRemoteAvailableAsync(cancellationToken))
                {
                    result.Success = false;
                    result.Errors.Add("Remote server is not available or sync is disabled");
                    return result;
                }

                _logger.LogInformation("Starting push sync for organization {OrgId}, user {UserId}...", organizationId, userId);

                var registration = _deviceRegistrationService.GetRegistrationInfo();
                if (registration == null)
                {
                    result.Success = false;
                    result.Errors.Add("Device is not registered");
                    return result;
                }

                // A missing user gives an empty email rather than null, so the request and ledger
                // calls always get a string.
                var userEmail = (await _context.Users
                        .Where(u => u.Id == userId)
                        .Select(u => u.Email)
                        .FirstOrDefaultAsync(cancellationToken)) ?? string.Empty;
                var orgSyncId = await _context.Organizations
                    .Where(o => o.Id == organizationId)
                    .Select(o => o.SyncId)
                    .FirstOrDefaultAsync(cancellationToken);

                // Billing read-only gate: a suspended org must not be able to
                // write back to the server.
                var billingStateAtSyncStart = await _context.Organizations
                    .Where(o => o.Id == organizationId)
                    .Select(o => o.BillingStatus)
                    .FirstOrDefaultAsync(cancellationToken);
                // Billing state is read once before the loop, so this gate covers the whole push
                // and is not re-checked between batches.
                if (OrgBillingRules.IsReadOnly(billingStateAtSyncStart))
                {
                    _logger.LogInformation(
                        "Push skipped for org {OrgId}: subscription suspended (read-only)",
                        organizationId);
                    result.Success = false;
                    result.Errors.Add("org_suspended");
                    return result;
                }

                // Loop to push in batches until all pending changes are sent
                int batchNumber = 0;
                // Holds only the immediately preceding batch's (sync_id, version) stamps; the
                // stall check compares against nothing older.
                HashSet<(Guid SyncId, int SyncVersion)> previousBatch = null;
                while (true)
                {
                    batchNumber++;

                    // Ledger entries are sent at the start of every batch, before pending rows are
                    // collected.
                    await SendLedgerEntriesAsync(organizationId, userEmail, orgSyncId, CurrentApiToken(registration), cancellationToken);

                    var pendingEntities = await CollectPendingEntitiesAsync(organizationId, cancellationToken, SYNC_BATCH_SIZE);

                    // Stall detector: a batch made only of rows this same loop already
                    // sent (same sync_id AND version) and that the server declined
                    // means it will never drain — resending the identical payload gets
                    // the identical answer. Stop, report the failure and let the next
                    // sync cycle retry.
                    var pendingStamps = new HashSet<(Guid SyncId, int SyncVersion)>(
                        pendingEntities.Values.SelectMany(l => l).Select(e => (e.SyncId, e.SyncVersion)));
                    // Example: batch 1 sends {(A,3),(B,5)} and the server rejects B; batch 2
                    // collects {(B,5)}, a subset, so the loop stops. If B was edited locally to
                    // version 6, (B,6) is not in the previous set and the push continues. An empty
                    // batch skips this check and falls through to the completion branch.
                    if (pendingStamps.Count > 0 && previousBatch != null && pendingStamps.IsSubsetOf(previousBatch))
                    {
                        _logger.LogError(
                            "Push batch {BatchNumber} for org {OrgId} contains only the {Count} row(s) batch {PreviousBatch} already sent and the server did not accept. Stopping to avoid an infinite push loop; see the conflict/failure warnings above.",
                            batchNumber, organizationId, pendingStamps.Count, batchNumber - 1);
                        result.Success = false;
                        result.Errors.Add($"Push stalled: {pendingStamps.Count} row(s) were rejected by the server twice in a row");
                        break;
                    }
                    previousBatch = pendingStamps;

                    // batchNumber counts this empty pass, so the completed count logged is one
                    // less.
                    if (pendingEntities.Count == 0)
                    {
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

                    var totalPendingInBatch = pendingEntities.Values.Sum(list => list.Count);
                    _logger.LogInformation(
                        "Push batch {BatchNumber}: {EntityCount} entities for organization {OrgId}",
                        batchNumber, totalPendingInBatch, organizationId);

                    // Build sync request with all pending entities from all tables
                    var syncRequest = new SyncPushRequest
                    {
                        DeviceId = registration.DeviceId,
                        OrganizationId = organizationId,
                        UserId = userId,
                        UserEmail = userEmail,
                        OrganizationSyncId = orgSyncId,
                        LastSyncedUtc = _syncTracker.GetLastSyncTime(organizationId),
                        Entities = pendingEntities
                    };

                    // The request carries every pending group together, with LastSyncedUtc from
                    // the sync tracker.
                    var pushResponse = await SendPushRequestAsync(syncRequest, CurrentApiToken(registration), cancellationToken);

                    // A failed batch ends the loop; rows marked synced by earlier batches stay
                    // marked.
                    if (!pushResponse.Success)
                    {
                        result.Success = false;
                        result.Errors.Add(pushResponse.Error ?? "Push failed");
                        _logger.LogError("Batch {BatchNumber} failed: {Error}", batchNumber, pushResponse.Error);
                        break;
                    }

                    // Accepted is summed over all batches and later decides whether the finalize
                    // notice is sent.
                    result.EntitiesPushed += pushResponse.Accepted;

                    _logger.LogInformation("Push response: Accepted={Accepted}, SuccessfulSyncIds.Count={Count}, SuccessfulSyncIds is null={IsNull}",
                        pushResponse.Accepted, pushResponse.SuccessfulSyncIds?.Count ?? 0, pushResponse.SuccessfulSyncIds == null);

                    // Mark entities as synced using SuccessfulSyncIds from server response
                    if (pushResponse.SuccessfulSyncIds?.Any() == true)
                    {
                        await MarkEntitiesAsSyncedByIdsAsync(pushResponse.SuccessfulSyncIds, pendingEntities, cancellationToken);
                    }
                    else if (pushResponse.SuccessfulSyncIds == null)
                    {
                        await MarkEntitiesAsSyncedAsync(pendingEntities, cancellationToken);
                    }

                    // Applied after marking, using the same batch's pending rows to locate the
                    // local entities.
                    if (pushResponse.ResolvedFkSyncIds?.Any() == true)
                    {
                        await UpdateLocalEntitiesWithResolvedFkSyncIdsAsync(pushResponse.ResolvedFkSyncIds, pendingEntities, cancellationToken);
                    }

                    // Track failed entities (validation errors from server)
                    if (pushResponse.FailedEntities?.Any() == true)
                    {
                        // Each server-side failure is copied into the result and logged before any
                        // handling, so it is reported even if the handling below throws.
                        foreach (var failure in pushResponse.FailedEntities)
                        {
                            result.FailedEntities.Add(failure);
                            _logger.LogWarning("Entity sync failed: {EntityType} {SyncId}: {Error}",
                                failure.EntityType, failure.SyncId, failure.Error);
                        }

                        // Jobs rejected for an illegal status transition are
                        // handled here, with their server copies fetched on demand.
                        await HandleIllegalTransitionFailuresAsync(
                            pushResponse.FailedEntities,
                            (jobSyncIds, ct) => FetchEntitiesBySyncIdAsync(
                                "Jobs", jobSyncIds, registration, userEmail, orgSyncId, ct),
                            cancellationToken);
                    }

                    // Handle conflicts - server sent newer data, overwrite local
                    if (pushResponse.Conflicts?.Any() == true)
                    {
                        // The conflict count is added before the server copies are fetched, so it
                        // reflects conflicts reported, not conflicts resolved.
                        result.ConflictsDetected += pushResponse.Conflicts.Count;
                        // The fetch callback takes the table name from each conflict, so server
                        // rows of any table can be pulled back to overwrite local ones.
                        await HandleServerWinsConflictsAsync(
                            pushResponse.Conflicts,
                            (table, conflictSyncIds, ct) => FetchEntitiesBySyncIdAsync(
                                table, conflictSyncIds, registration, userEmail, orgSyncId, ct),
                            result,
                            cancellationToken);
                    }

                    _logger.LogInformation("Batch {BatchNumber} completed: pushed {Count} entities",
                        batchNumber, pushResponse.Accepted);

                    // Runs after the batch's results are applied, so other syncs for this org
                    // never observe a half-applied batch through the lock.
                    if (yieldOrgLockBetweenBatches)
                    {
                        await YieldOrgLockAsync(organizationId, cancellationToken);
                    }
                }

                _logger.LogInformation("Push sync completed for org {OrgId}. Pushed {Count} entities total, {Conflicts} conflicts",
                    organizationId, result.EntitiesPushed, result.ConflictsDetected);

                // Notify the other installs that this push changed data, so they
                // pull now instead of waiting out their poll interval. Only worth
                // it when something actually changed.
                if (result.Success && result.EntitiesPushed > 0)
                {
                    await SendFinalizePushAsync(userEmail, orgSyncId, CurrentApiToken(registration), cancellationToken);
                }
                }
                catch (DeviceRevokedException revokedEx)
                {
                    _logger.LogError("Push sync aborted for org {OrgId}: {Message}", organizationId, revokedEx.Message);
                    result.Success = false;
                    result.Errors.Add(revokedEx.Message);
                }
                catch (HttpRequestException httpEx)
                {
                    _logger.LogError(httpEx, "Network error during push sync for org {OrgId}", organizationId);
                    result.Success = false;
                    result.Errors.Add($"Network error: {httpEx.Message}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Push sync failed for org {OrgId}", organizationId);
                    result.Success = false;
                    result.Errors.Add(ex.Message);
                }
            }
            finally
            {
                stopwatch.Stop();
                // Runs on every path, including the early returns inside the try.
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        public Task<SyncResult> PullChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default)
        {
            // Like the push entry point, delegates with lock-yielding between batches turned off.
            return PullChangesAsync(organizationId, userId, false, cancellationToken);
        }
    }
}
