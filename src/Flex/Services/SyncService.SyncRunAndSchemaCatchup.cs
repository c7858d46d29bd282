/*
 * Runs one organization's sync session against the remote server. SyncAsync takes a
 * per-organization non-blocking lock and counts the session as active, refuses to run when another
 * local organization holds the same SyncId, then runs any pending schema catch-up and optionally
 * forces a full re-push. After that it pushes local changes and then pulls remote ones. The pull
 * requests batches with a continuation token, applies each batch, and collects rows it could not
 * apply. Those rows get up to three retry rounds before array FK links are resolved and missing FK
 * targets are fetched. Schema catch-up reuses the same batch and retry logic with no watermark and
 * _catchupAcceptEqual set. The pull watermark advances only when the pull succeeds.
 */
using System.Diagnostics;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Text.Json;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Failures are reported through Success = false and Errors rather than thrown, because the
    /// three catch blocks turn every exception into an error entry. The early returns inside the
    /// try still run the finally block, so Duration is set on every path.
    /// </summary>
    private async Task<SyncResult> PullChangesAsync(int organizationId, string userId, bool yieldOrgLockBetweenBatches, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new SyncResult();

        try
        {
            if (!await IsRemoteAvailableAsync(cancellationToken))
            {
                result.Success = false;
                result.Errors.Add("Remote server is not available or sync is disabled");
                return result;
            }

            _logger.LogInformation("Starting pull sync for organization {OrgId}, user {UserId}...", organizationId, userId);

            var registration = _deviceRegistrationService.GetRegistrationInfo();
            if (registration == null)
            {
                result.Success = false;
                result.Errors.Add("Device is not registered");
                return result;
            }

            // A missing user gives an empty email rather than null. A missing organization gives
            // the default SyncId value, which the query returns instead of failing.
            var userEmail = await _context.Users.Where(u => u.Id == userId).Select(u => u.Email).FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
            var orgSyncId = await _context.Organizations.Where(o => o.Id == organizationId).Select(o => o.SyncId).FirstOrDefaultAsync(cancellationToken);

            // LastSyncedUtc is the tracker's stored watermark for this organization, and every
            // known entity type is requested, so the server decides which rows are new since then.
            var pullRequest = new SyncPullRequest
            {
                DeviceId = registration.DeviceId,
                OrganizationId = organizationId,
                UserId = userId,
                UserEmail = userEmail,
                OrganizationSyncId = orgSyncId,
                LastSyncedUtc = _syncTracker.GetLastSyncTime(organizationId),
                EntityTypes = GetAllEntityTypeNames()
            };
            
            // The day bounds are read only when a non-blank scope is configured. A value that does
            // not parse as an integer, such as "abc", leaves that bound unset, while "30" sets it
            // to 30.
            var pullScope = _configuration["Sync:PullScope"];
            if (!string.IsNullOrWhiteSpace(pullScope))
            {
                pullRequest.Scope = pullScope.Trim();
                if (int.TryParse(_configuration["Sync:ScopePastDays"], out var scopePast))
                {
                    pullRequest.ScopePastDays = scopePast;
                }
                if (int.TryParse(_configuration["Sync:ScopeFutureDays"], out var scopeFuture))
                {
                    pullRequest.ScopeFutureDays = scopeFuture;
                }
            }

            // Pull batches have no server-side FK ordering, so a row can arrive before the row it
            // references. Such rows are deferred and retried after the main loop; rows still
            // unresolved are skipped and reported. After the pull, array FK links are resolved
            // and missing FK targets are fetched from remote.
            var allPulledEntityTypes = new HashSet<string>();
            // Counted from 1 and also reported in the completion log, so a run that fails on its
            // first request logs one batch.
            var batchNumber = 0;
            // Shared by every batch and filled by ApplyPulledEntitiesAsync, so a row deferred in
            // batch 1 waits for the retry rounds even if its parent arrives in batch 2.
            var deferred = new List<(string EntityType, SyncEntityData Data)>();

            while (true)
            {
                batchNumber++;
                _logger.LogInformation("Pull batch {BatchNumber} for org {OrgId}...", batchNumber, organizationId);
                // The progress entry exists only when SyncAsync created it. A call without one
                // simply skips the progress update.
                if (_syncProgress.TryGetValue(organizationId, out var pullProgress))
                    pullProgress.Batch = batchNumber;

                var pullResponse = await SendPullRequestAsync(pullRequest, registration.ApiToken, cancellationToken);

                // A failed batch ends the loop, but rows from earlier batches stay applied. The
                // deferred-retry rounds below still run, while the FK steps that need Success are
                // skipped.
                if (!pullResponse.Success)
                {
                    result.Success = false;
                    result.Errors.Add(pullResponse.Error ?? $"Pull batch {batchNumber} failed");
                    break;
                }

                // A null or empty entity map applies nothing, but HasMore is still honored, so an
                // empty batch can be followed by more.
                if (pullResponse.Entities?.Any() == true)
                {
                    foreach (var k in pullResponse.Entities.Keys)
                        allPulledEntityTypes.Add(k);
                    var (applied, conflicts) = await ApplyPulledEntitiesAsync(pullResponse.Entities, organizationId, cancellationToken, deferred);
                    result.EntitiesPulled += applied;
                    result.ConflictsDetected += conflicts;
                    if (_syncProgress.TryGetValue(organizationId, out var pullProgress2))
                        pullProgress2.EntitiesApplied = result.EntitiesPulled;

                    _logger.LogInformation("Pull batch {BatchNumber}: applied {Applied}, conflicts {Conflicts}", batchNumber, applied, conflicts);
                }

                // This is the only place Success becomes true in the loop, so it needs the server
                // to report that no batches remain.
                if (!pullResponse.HasMore)
                {
                    result.Success = true;
                    break;
                }

                // The same request object is reused, and only the continuation token changes
                // between batches.
                pullRequest.ContinuationToken = pullResponse.ContinuationToken;
                // Releasing the per-org lock between batches lets other operations for the same org proceed.
                if (yieldOrgLockBetweenBatches)
                    await YieldOrgLockAsync(organizationId, cancellationToken);
            }

            // Deferred-retry rounds: retry rows whose parents may now exist, but bound the rounds
            // and stop as soon as a round makes no progress.
            var deferRound = 0;
            int beforeCount;
            // Example: 10 deferred rows, round 1 leaves 4, and round 2 leaves 4 again, so the loop
            // stops after round 2 because no progress was made. At most three rounds run either
            // way.
            while (deferred.Count > 0 && deferRound < 3)
            {
                deferRound++;
                // Regrouped into the same type-to-rows shape as a pulled batch, so
                // ApplyPulledEntitiesAsync handles retries exactly like fresh data.
                var retryBatch = deferred.GroupBy(d => d.EntityType)
                    .ToDictionary(g => g.Key, g => g.Select(d => d.Data).ToList());
                beforeCount = deferred.Count;
                // Cleared before the retry so that the list afterwards holds only rows that failed
                // again this round, which lets the count comparison measure progress.
                deferred.Clear();
                var (applied, conflicts) = await ApplyPulledEntitiesAsync(retryBatch, organizationId, cancellationToken, deferred);
                result.EntitiesPulled += applied;
                result.ConflictsDetected += conflicts;
                _logger.LogInformation("Pull deferred-retry round {Round}: recovered {Applied}, still deferred {Remaining}", deferRound, applied, deferred.Count);
                if (deferred.Count >= beforeCount) break;
            }

            // Each leftover row counts as both a conflict and a skipped entity. With 3 leftovers,
            // both totals rise by 3. The log groups them as "Type×count" and lists at most 25
            // SyncIds.
            if (deferred.Count > 0)
            {
                result.ConflictsDetected += deferred.Count;
                result.EntitiesSkipped += deferred.Count;
                var counts = string.Join(", ", deferred.GroupBy(d => d.EntityType).Select(g => $"{g.Key}×{g.Count()}"));
                var sampleIds = string.Join(",", deferred.Take(25).Select(d => d.Data.SyncId));
                _logger.LogWarning("{Count} entities could not be applied after {Rounds} deferred rounds and were SKIPPED (not auto-retried — needs a remote LastSyncedUtc bump or tracker reset to recover). By type: {ByType}. Sample SyncIds: {SampleIds}",
                    deferred.Count, deferRound, counts, sampleIds);
            }

            // Array FK resolution runs only when at least one row was applied. Entity types with
            // no table name are dropped before the tables are passed on.
            if (result.Success && result.EntitiesPulled > 0 && allPulledEntityTypes.Count > 0)
            {
                var tablesTouched = allPulledEntityTypes.Select(GetTableNameFromEntityType).Where(t => t != null).ToHashSet()!;
                var arrayMisses = new List<PendingFkResolution>();
                await PostPullResolveArrayFKsAsync(tablesTouched!, arrayMisses, cancellationToken);
                // Array links that could not be resolved locally are drained right away with the
                // local marker updated, instead of waiting for a later pass.
                await DrainPendingFkResolutionsAsync(arrayMisses, updateLocalMarker: true, cancellationToken);
            }

            // This runs on every successful pull, even one that applied no rows, so targets missed
            // by earlier sessions can still be fetched.
            if (result.Success)
            {
                await FetchMissingFkTargetsAsync(organizationId, registration, userEmail, orgSyncId, cancellationToken);
            }

            _logger.LogInformation("Pull sync completed for org {OrgId}. {Batches} batches, {Count} entities, {Conflicts} conflicts", organizationId, batchNumber, result.EntitiesPulled, result.ConflictsDetected);
        }
        catch (DeviceRevokedException drEx)
        {
            // Terminal — not a transient transport failure. Report it as this org's sync failure
            // and log at error, not warning.
            _logger.LogError("Pull sync aborted for org {OrgId}: {Message}", organizationId, drEx.Message);
            // The revoked-device message is stored as given, without the network-error prefix used
            // in the next handler.
            result.Success = false;
            result.Errors.Add(drEx.Message);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error during pull sync for org {OrgId}", organizationId);
            result.Success = false;
            result.Errors.Add($"Network error: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pull sync failed for org {OrgId}", organizationId);
            result.Success = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            // Stopped in finally so the early returns for an unavailable remote or a missing
            // registration still record their elapsed time.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Catch-up re-pull for entity types that the catch-up tracker reports as pending for this
    /// organization: the types are pulled from scratch (no watermark) and re-applied locally.
    /// On success the organization is marked complete; on failure it is retried next sync session.
    /// </summary>
    private async Task RunSchemaCatchupIfPendingAsync(int organizationId, string userId, CancellationToken cancellationToken)
    {
        // A tracker that throws is treated as having nothing pending, and the method returns
        // quietly so the normal sync continues.
        List<string> pendingTypes;
        try
        {
            pendingTypes = _catchupTracker.GetPendingForOrganization(organizationId);
        }
        catch
        {
            return;
        }

        if (!pendingTypes.Any()) return;

        _logger.LogInformation(
            "Schema catch-up: re-pulling {Types} from scratch for org {OrgId} after app update",
            string.Join(", ", pendingTypes), organizationId);

        try
        {
            // Returning here does not mark the organization complete, so the pending types stay
            // pending for the next session.
            if (!await IsRemoteAvailableAsync(cancellationToken)) return;
            var registration = _deviceRegistrationService.GetRegistrationInfo();
            if (registration == null) return;

            var userEmail = await _context.Users.Where(u => u.Id == userId).Select(u => u.Email).FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
            var orgSyncId = await _context.Organizations.Where(o => o.Id == organizationId).Select(o => o.SyncId).FirstOrDefaultAsync(cancellationToken);

            // LastSyncedUtc is null and only the pending types are requested, so those types come
            // back in full. No scope settings are applied here.
            var pullRequest = new SyncPullRequest
            {
                DeviceId = registration.DeviceId,
                OrganizationId = organizationId,
                UserId = userId,
                UserEmail = userEmail,
                OrganizationSyncId = orgSyncId,
                LastSyncedUtc = null,
                EntityTypes = pendingTypes
            };

            var deferred = new List<(string EntityType, SyncEntityData Data)>();
            var pulledTypes = new HashSet<string>();
            var applied = 0;

            // Set before the first request and cleared in the finally below, so it is reset even
            // on the early return after a failed batch or on an exception.
            _catchupAcceptEqual = true;
            try
            {
                while (true)
                {
                    var pullResponse = await SendPullRequestAsync(pullRequest, registration.ApiToken, cancellationToken);
                    if (!pullResponse.Success)
                    {
                        _logger.LogWarning("Schema catch-up pull failed for org {OrgId}: {Error} — will retry next sync session", organizationId, pullResponse.Error);
                        // Leaves the organization pending, while rows from earlier batches stay
                        // applied.
                        return;
                    }
                    if (pullResponse.Entities?.Any() == true)
                    {
                        foreach (var k in pullResponse.Entities.Keys)
                            pulledTypes.Add(k);
                        // Conflict counts are discarded because catch-up reports only the number
                        // of re-applied rows.
                        var (n, _) = await ApplyPulledEntitiesAsync(pullResponse.Entities, organizationId, cancellationToken, deferred);
                        applied += n;
                    }
                    if (!pullResponse.HasMore)
                        break;
                    pullRequest.ContinuationToken = pullResponse.ContinuationToken;
                }

                // Same bounded retry as the main pull: at most three rounds, stopping when a round
                // leaves as many rows as it began with. Rows still deferred afterwards are not
                // counted or logged here.
                var deferRound = 0;
                int beforeCount;
                while (deferred.Count > 0 && deferRound < 3)
                {
                    deferRound++;
                    var retryBatch = deferred.GroupBy(d => d.EntityType)
                        .ToDictionary(g => g.Key, g => g.Select(d => d.Data).ToList());
                    beforeCount = deferred.Count;
                    deferred.Clear();
                    var (n, _) = await ApplyPulledEntitiesAsync(retryBatch, organizationId, cancellationToken, deferred);
                    applied += n;
                    if (deferred.Count >= beforeCount) break;
                }
            }
            finally
            {
                _catchupAcceptEqual = false;
            }

            // This runs when any type came back, even if no rows applied. Missing FK targets are
            // not fetched here.
            if (pulledTypes.Count > 0)
            {
                var tablesTouched = pulledTypes.Select(GetTableNameFromEntityType).Where(t => t != null).ToHashSet()!;
                var arrayMisses = new List<PendingFkResolution>();
                await PostPullResolveArrayFKsAsync(tablesTouched, arrayMisses, cancellationToken);
                await DrainPendingFkResolutionsAsync(arrayMisses, updateLocalMarker: true, cancellationToken);
            }

            // Reached only after the whole pull finished, and it marks the organization complete
            // even if some rows stayed deferred.
            _catchupTracker.MarkOrganizationComplete(organizationId);
            _logger.LogInformation("Schema catch-up finished for org {OrgId}: {Applied} rows re-applied", organizationId, applied);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so SyncAsync goes on with its push and pull.
            _logger.LogWarning(ex, "Schema catch-up failed for org {OrgId} — will retry next sync session", organizationId);
        }
    }
    
    /// <summary>
    /// Sync data with remote server (bidirectional: push and pull)
    /// </summary>
    public async Task<SyncResult> SyncAsync(int organizationId, string userId, bool forceSync = false, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new SyncResult();

        // Per-organization concurrency guard: without this, two overlapping syncs for the
        // same org push/pull against each other and the second can land out of order.
        var orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
        // WaitAsync(0) tries the lock without waiting. The lock is taken before the try, and the
        // finally releases it only after it was acquired.
        if (!await orgLock.WaitAsync(0, cancellationToken))
        {
            _logger.LogInformation("Sync already in progress for org {OrgId}, skipping concurrent request", organizationId);
            result.Success = true; // benign no-op: the in-flight sync already covers this org
            return result;
        }

        // Separate from the lock: the lock is released between pull batches, while this counter
        // keeps the session flagged for its whole duration.
        _activeSyncSessions.AddOrUpdate(organizationId, 1, (_, n) => n + 1);

        try
        {
            // Cross-org SyncId guard: if two LOCAL orgs share a SyncId, pull/push identity is
            // resolved against the wrong org. Fail loud here instead of silently cross-wiring data.
            var localOrgs = await _context.Organizations.ToListAsync(cancellationToken);
            var syncOrg = localOrgs.FirstOrDefault(o => o.Id == organizationId);
            var dupOrg = syncOrg != null && syncOrg.SyncId != Guid.Empty
                ? localOrgs.FirstOrDefault(o => o.Id != syncOrg.Id && o.SyncId == syncOrg.SyncId)
                : null;
            if (dupOrg != null)
            {
                _logger.LogError(
                    "SYNC ABORTED for org {OrgId} ({OrgName}): its SyncId {SyncId} is also held by local org {DupId} ({DupName}). " +
                    "Duplicate org SyncIds cross-wire pull/push between orgs — fix the data before this org can sync.",
                    syncOrg!.Id, syncOrg.Name, syncOrg.SyncId, dupOrg.Id, dupOrg.Name);
                result.Success = false;
                result.Errors.Add($"Sync aborted: organization SyncId {syncOrg.SyncId} is duplicated locally (orgs {syncOrg.Id} and {dupOrg.Id}).");
                return result;
            }

            // Catch-up runs before the recently-synced check, so it can run even when this call
            // later skips push and pull.
            await RunSchemaCatchupIfPendingAsync(organizationId, userId, cancellationToken);

            // Re-push requested by a server change: mark every row of the org for sync and reset
            // the pull watermark.
            if (SyncEndpoint.ConsumeFullRepushFlag())
            {
                var marked = await MarkAllOrganizationEntitiesForSyncAsync(organizationId, cancellationToken);
                _syncTracker.ClearSyncStatus(organizationId);
                // Setting forceSync here makes the NeedsSync check below pass, so a re-push is not
                // skipped as a recent sync.
                forceSync = true;
                _logger.LogWarning(
                    "Sync server changed to {Url}: marked {Count} row(s) for a full re-push and reset the pull watermark for org {OrgId}",
                    SyncEndpoint.BaseUrl, marked, organizationId);
            }

            if (!forceSync)
            {
                // This is a bool despite the name. False means the tracker considers the
                // organization recently synced, and the call returns success without pushing or
                // pulling.
                var timeSinceLastSync = _syncTracker.NeedsSync(organizationId);
                if (!timeSinceLastSync)
                {
                    _logger.LogInformation(
                        "Organization {OrgId} was recently synced, skipping duplicate sync",
                        organizationId);
                    result.Success = true;
                    return result;
                }
            }

            _logger.LogInformation("Starting full sync for organization {OrgId}, user {UserId}...", organizationId, userId);

            // Progress tracking for control-hub visibility. Push first, then pull.
            _syncProgress[organizationId] = new SyncProgress { Phase = "push", StartedUtc = DateTime.UtcNow };
            // The push is always forced, whatever the caller passed, because the recent-sync
            // decision was already made above.
            var pushResult = await PushChangesAsync(organizationId, userId, forceSync: true, cancellationToken);
            result.EntitiesPushed = pushResult.EntitiesPushed;
            result.Errors.AddRange(pushResult.Errors);
            // A failed push returns before any pull, so the watermark is not moved and no remote
            // rows are applied.
            if (!pushResult.Success)
            {
                result.Success = false;
                return result;
            }

            if (_syncProgress.TryGetValue(organizationId, out var pullProg)) { pullProg.Phase = "pull"; pullProg.Batch = 0; }
            // Captured before the first pull request, so the stored watermark is a time from
            // before any batch was read.
            var pullStartedUtc = DateTime.UtcNow;
            var pullResult = await PullChangesAsync(organizationId, userId, yieldOrgLockBetweenBatches: true, cancellationToken);
            result.EntitiesPulled = pullResult.EntitiesPulled;
            result.EntitiesSkipped += pullResult.EntitiesSkipped;
            result.ConflictsDetected += pullResult.ConflictsDetected;
            result.ConflictsResolved += pullResult.ConflictsResolved;
            result.UnresolvedConflicts.AddRange(pullResult.UnresolvedConflicts);
            result.Errors.AddRange(pullResult.Errors);
            // Overall success comes from the pull alone, because a failed push has already
            // returned.
            result.Success = pullResult.Success;

            if (result.Success)
            {
                // The watermark is advanced only after a successful pull. It uses the time the
                // pull started, not the time at completion.
                _syncTracker.SetLastSyncTime(organizationId, pullStartedUtc);
                SyncEndpoint.RecordSuccessfulSync();
            }
            else
            {
                // The failure is recorded with a summary of all errors, including any the push
                // added.
                _syncTracker.RecordSyncAttempt(organizationId, false, SummarizeErrors(result.Errors));
            }

            _logger.LogInformation(
                "Full sync completed for org {OrgId}. Pushed {Pushed}, Pulled {Pulled}",
                organizationId, result.EntitiesPushed, result.EntitiesPulled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Full sync failed for org {OrgId}", organizationId);
            result.Success = false;
            result.Errors.Add(ex.Message);
            _syncTracker.RecordSyncAttempt(organizationId, false, SummarizeErrors(result.Errors));
        }
        finally
        {
            // Adds 0 when no entry exists and never goes below zero, so an extra decrement cannot
            // produce a negative count.
            _activeSyncSessions.AddOrUpdate(organizationId, 0, (_, n) => Math.Max(0, n - 1));
            // Clear live progress only when this was the last active session.
            if (!IsSyncSessionActive(organizationId))
                _syncProgress.TryRemove(organizationId, out _);
            // Released after the counter is decremented and progress is cleared, so the next
            // session starts with this session's state gone.
            orgLock.Release();
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
        }

        // Report this device's sync status to remote so control-hub's fleet view
        // can show per-device sync status. Best-effort: never fails the sync.
        await ReportSyncStatusToRemoteAsync(result.Success, SummarizeErrors(result.Errors), result.EntitiesSkipped, cancellationToken);

        return result;
    }

    /// <summary>
    /// True while any session is actually executing a sync for this org (pull or push).
    /// Distinct from <see cref="_orgSyncLocks"/>, which is released *between* pull batches.
    /// </summary>
    public static bool IsSyncSessionActive(int organizationId)
        => _activeSyncSessions.TryGetValue(organizationId, out var n) && n > 0;

    /// <summary>
    /// Check if sync is needed (wrapper over the tracker with interval default).
    /// </summary>
    public bool NeedsSyncForOrganization(int organizationId) =>
        _syncTracker.NeedsSync(organizationId);

    /// <summary>
    /// Perform a one-time migration to set SyncIds for entities that don't have them
    /// </summary>
    public async Task<int> InitializeSyncIdsAsync(CancellationToken cancellationToken = default)
    {
        var count = 0;
        _logger.LogInformation("Initializing SyncIds for existing records...");

        await Task.CompletedTask;
        
        _logger.LogInformation("Initialized SyncIds for {Count} records", count);
        return count;
    }
}
