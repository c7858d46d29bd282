/*
 * Runs one organization's sync round against the remote server. SyncAsync takes a per-organization
 * lock and refuses to run while two local organizations share a SyncId. It then runs any pending
 * schema catch-up re-pull, pushes local changes and, only if the push succeeded, pulls remote
 * changes. PullChangesAsync and RunSchemaCatchupIfPendingAsync work the same way: they send paged
 * pull requests carrying a continuation token until the server reports no more pages, apply each
 * page, retry rows that were put on a deferred list for up to three rounds, then resolve array
 * foreign keys across the pulled tables. State shared across calls is keyed by organization id
 * (lock map, active-session counter, progress entries, the tracker's watermark), plus the
 * _catchupAcceptEqual flag that catch-up sets for its whole re-pull.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class SyncService : ISyncService
    {
        /// <summary>
        /// Pulls remote changes for one organization page by page and applies them locally,
        /// reporting the outcome in the returned SyncResult. An unavailable remote or an
        /// unregistered device gives Success false with one error and no request. Any exception,
        /// cancellation included (the last handler catches OperationCanceledException too), is
        /// logged and added to Errors. When yieldOrgLockBetweenBatches is true, YieldOrgLockAsync
        /// runs between pages but not after the final one.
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

                // The device id and API token both come from this registration, so without it no
                // request can be built and the method stops before reading the database.
                var registration = _deviceRegistrationService.GetRegistrationInfo();
                if (registration == null)
                {
                    result.Success = false;
                    result.Errors.Add("Device is not registered");
                    return result;
                }

                // Email drives per-user permissions on the remote side.
                var userEmail = await _context.Users
                    .Where(u => u.Id == userId)
                    .Select(u => u.Email)
                    .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

                // Also attach the organization SyncId. Matching orgs by SyncId
                // instead of Name is what makes organization renames safe.
                var orgSyncId = await _context.Organizations
                    .Where(o => o.Id == organizationId)
                    .Select(o => o.SyncId)
                    .FirstOrDefaultAsync(cancellationToken);

                // LastSyncedUtc is the tracker's watermark, which SyncAsync moves only after a
                // successful pull, so a failed pull starts again from the same point next time.
                // EntityTypes names every known type, unlike the catch-up path, which asks only
                // for its pending types.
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

                // Attach an opt-in pull scope. Only sent when the local Sync:PullScope
                // is set. No setting => no scope in the request.
                var pullScope = _configuration["Sync:PullScope"];
                if (!string.IsNullOrWhiteSpace(pullScope))
                {
                    pullRequest.Scope = pullScope.Trim();
                    // The day bounds are read only when a scope is set. A missing or non-numeric
                    // value leaves the property unset instead of failing the pull.
                    if (int.TryParse(_configuration["Sync:ScopePastDays"], out var pastDays))
                        pullRequest.ScopePastDays = pastDays;
                    if (int.TryParse(_configuration["Sync:ScopeFutureDays"], out var futureDays))
                        pullRequest.ScopeFutureDays = futureDays;
                }

                // Union of entity type keys over all pages. The post-pull array-FK pass needs the
                // whole set, because a later page can carry members for tables first seen in an
                // earlier page.
                var allPulledEntityTypes = new HashSet<string>();
                int batchNumber = 0;
                // Reminders the remote scoped out of this device's scope this session.
                // Union across batches; retracted once after the pull if scope is still in effect.
                var reminderScopeRemovals = new HashSet<Guid>();

                // ApplyPulledEntitiesAsync appends the rows it cannot apply yet to this list. The
                // list lives across all pages, so the retry after the loop sees every deferral of
                // the session.
                var deferred = new List<(string EntityType, SyncEntityData Data)>();

                // The loop ends only on a failed response or when HasMore is false; an exception
                // from a send or an apply leaves through the catch blocks. Rows applied from
                // earlier pages stay applied when a later page fails.
                while (true)
                {
                    batchNumber++;
                    _logger.LogInformation("Pull batch {BatchNumber} for org {OrgId}...", batchNumber, organizationId);
                    // A progress entry exists only when a caller such as SyncAsync created one, so
                    // without it the page number is simply not reported.
                    if (_syncProgress.TryGetValue(organizationId, out var pullBatchProgress))
                        pullBatchProgress.Batch = batchNumber;

                    // The token is fetched again for each page rather than once before the loop.
                    var pullResponse = await SendPullRequestAsync(pullRequest, CurrentApiToken(registration), cancellationToken);

                    // A failed page breaks out with Success false. The deferred retry below still
                    // runs, but the array-FK, missing-target and retraction steps all check
                    // Success and are skipped.
                    if (!pullResponse.Success)
                    {
                        result.Success = false;
                        result.Errors.Add(pullResponse.Error ?? $"Pull batch {batchNumber} failed");
                        break;
                    }

                    if (pullResponse.Entities != null && pullResponse.Entities.Any())
                    {
                        foreach (var k in pullResponse.Entities.Keys)
                        {
                            allPulledEntityTypes.Add(k);
                        }

                        // Item1 is the count of applied rows and Item2 the count of conflicts. The
                        // progress entry gets the running total across pages, not the count for
                        // this page.
                        var applyBatchResult = await ApplyPulledEntitiesAsync(pullResponse.Entities, organizationId, cancellationToken, deferred);
                        var (applied, conflicts) = (applyBatchResult.Item1, applyBatchResult.Item2);
                        result.EntitiesPulled += applied;
                        result.ConflictsDetected += conflicts;
                        if (_syncProgress.TryGetValue(organizationId, out var pullApplyProgress))
                            pullApplyProgress.EntitiesApplied = result.EntitiesPulled;

                        _logger.LogInformation("Pull batch {BatchNumber}: applied {Applied}, conflicts {Conflicts}", batchNumber, applied, conflicts);
                    }

                    // Removal ids are only collected here, because the reminders they name may
                    // arrive in a different page. The set drops ids repeated across pages.
                    if (pullResponse.ReminderScopeRemovals != null && pullResponse.ReminderScopeRemovals.Count > 0)
                    {
                        foreach (var id in pullResponse.ReminderScopeRemovals) reminderScopeRemovals.Add(id);
                    }

                    // Success becomes true only when the server reports the last page.
                    if (!pullResponse.HasMore)
                    {
                        result.Success = true;
                        break;
                    }

                    // The same request object is reused and only the continuation token changes,
                    // so scope, watermark and type list stay identical for every page.
                    pullRequest.ContinuationToken = pullResponse.ContinuationToken;

                    if (yieldOrgLockBetweenBatches)
                    {
                        await YieldOrgLockAsync(organizationId, cancellationToken);
                    }
                }

                // End-of-pull deferred retry: rows deferred because their parent
                // was not present locally yet often resolve once the rest of the
                // pull is applied. Iterate until stable, capped at 3 rounds.
                int deferRound = 0;
                // Each round regroups deferred rows by type into the dictionary shape the apply
                // call takes, then lets that call refill the list with the rows that fail again.
                // The loop stops after three rounds, or as soon as a round makes no progress.
                // Example: with 10 deferred, round one leaves 4 and round two leaves 4, so the
                // loop stops after round two with 4 left.
                while (deferred.Count > 0 && deferRound < 3)
                {
                    deferRound++;
                    var batch = deferred
                        .GroupBy(d => d.EntityType)
                        .ToDictionary(g => g.Key, g => g.Select(d => d.Data).ToList());
                    var beforeCount = deferred.Count;
                    // The same list is passed in as the output, so it must be emptied first;
                    // otherwise rows that fail again would sit in it twice and the progress check
                    // would never see a drop.
                    deferred.Clear();
                    var retryResult = await ApplyPulledEntitiesAsync(batch, organizationId, cancellationToken, deferred);
                    var applied = retryResult.Item1;
                    var conflicts = retryResult.Item2;
                    result.EntitiesPulled += applied;
                    result.ConflictsDetected += conflicts;

                    _logger.LogInformation(
                        "Pull deferred-retry round {Round}: recovered {Applied}, still deferred {Remaining}",
                        deferRound, applied, deferred.Count);

                    // No shrink means the remaining rows depend on something this pull did not
                    // deliver, so further rounds would only repeat the same failures.
                    if (deferred.Count >= beforeCount) break;
                }

                // Rows still deferred are added to both ConflictsDetected and EntitiesSkipped.
                // Nothing keeps them for a later try, so they come back only through the recovery
                // named in the warning below.
                if (deferred.Count > 0)
                {
                    result.ConflictsDetected += deferred.Count;
                    result.EntitiesSkipped += deferred.Count;
                    // Per-type tally; for example, three deferred rows of type A and one of type B
                    // give "A×3, B×1".
                    var deferredSummary = string.Join(", ",
                        deferred.GroupBy(d => d.EntityType)
                                .Select(g => $"{g.Key}×{g.Count()}"));

                    // Sample up to 25 SyncIds for grep-ability without dumping a novel.
                    var deferredSampleIds = string.Join(",",
                        deferred.Take(25).Select(d => d.Data.SyncId));

                    _logger.LogWarning(
                        "{Count} entities could not be applied after {Rounds} deferred rounds and were SKIPPED (not auto-retried — needs a remote LastSyncedUtc bump or tracker reset to recover). By type: {ByType}. Sample SyncIds: {SampleIds}",
                        deferred.Count, deferRound, deferredSummary, deferredSampleIds);
                }

                // Post-pull array-FK resolution: re-walk the tables of every pulled
                // entity type once the whole pull has landed, so members that
                // arrived in later batches are recovered.
                if (result.Success && result.EntitiesPulled > 0 && allPulledEntityTypes.Count > 0)
                {
                    // Maps pulled type names to table names and drops types with no table (null).
                    // Misses found by the walk are then drained together with the persisted queue.
                    var arrayTables = allPulledEntityTypes
                        .Select(GetTableNameFromEntityType)
                        .Where(t => t != null)
                        .ToHashSet()!;
                    var arrayMisses = new List<Flex.Models.PendingFkResolution>();
                    await PostPullResolveArrayFKsAsync(arrayTables!, arrayMisses, cancellationToken);
                    await DrainPendingFkResolutionsAsync(arrayMisses, includePersistedQueue: true, cancellationToken: cancellationToken);
                }

                // Directly ask the remote for any referenced parent rows that
                // nothing in the local DB matches.
                if (result.Success)
                {
                    // Reuses the pull's email and organization SyncId. It runs after the array-FK
                    // pass and is gated only on Success, so it also runs when no rows were pulled.
                    await FetchMissingFkTargetsAsync(organizationId, registration, userEmail, orgSyncId, cancellationToken);
                }

                // Field (scope=field) apply-side retraction: reminders the remote
                // scoped out this session are retracted locally. Runs once, after
                // all batches, since these rows may have arrived in an earlier
                // batch than the removal id list.
                if (result.Success
                    && string.Equals(pullRequest.Scope, "field", StringComparison.OrdinalIgnoreCase)
                    && reminderScopeRemovals.Count > 0)
                {
                    // Scope is null unless Sync:PullScope was set, and the comparison ignores
                    // case. So this runs only when the configured scope is "field" in any casing
                    // and the remote sent at least one removal id.
                    await RetractFieldScopeRemindersAsync(reminderScopeRemovals, organizationId, cancellationToken);
                }

                _logger.LogInformation("Pull sync completed for org {OrgId}. {Batches} batches, {Count} entities, {Conflicts} conflicts", organizationId, batchNumber, result.EntitiesPulled, result.ConflictsDetected);
            }
            catch (DeviceRevokedException revoked)
            {
                // Revocation is logged without a stack trace, and its message becomes the only
                // error added.
                _logger.LogError("Pull sync aborted for org {OrgId}: {Message}", organizationId, revoked.Message);
                result.Success = false;
                result.Errors.Add(revoked.Message);
            }
            catch (HttpRequestException httpEx)
            {
                // The "Network error:" prefix keeps transport failures apart from server-reported
                // errors in the returned list.
                _logger.LogError(httpEx, "Network error during pull sync for org {OrgId}", organizationId);
                result.Success = false;
                result.Errors.Add($"Network error: {httpEx.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Pull sync failed for org {OrgId}", organizationId);
                result.Success = false;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                // In finally, so Duration is set on the early returns for an unavailable remote or
                // a missing registration as well.
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            return result;
        }

        // Re-pull every row of the pending entity types of the given organization
        // from scratch after an app update, so any row that was never applied
        // locally is recovered despite a watermark the app has already moved past.
        // Rows with a timestamp equal to the local one are accepted while this runs.
        private async Task RunSchemaCatchupIfPendingAsync(int organizationId, string userId, CancellationToken cancellationToken)
        {
            List<string> pendingTypes;
            // A tracker failure is treated like having nothing pending, so catch-up can never stop
            // the normal sync round.
            try { pendingTypes = _catchupTracker.GetPendingForOrganization(organizationId); }
            catch { return; }
            // With nothing pending, the method returns before contacting the remote, so calling it
            // every round costs only the tracker lookup.
            if (!pendingTypes.Any()) return;

            _logger.LogInformation("Schema catch-up: re-pulling {Types} from scratch for org {OrgId} after app update",
                string.Join(", ", pendingTypes), organizationId);

            try
            {
                // These quiet returns leave the types pending, because MarkOrganizationComplete is
                // not reached, so catch-up is tried again on the next SyncAsync call.
                if (!await IsRemoteAvailableAsync(cancellationToken)) return;

                var registration = _deviceRegistrationService.GetRegistrationInfo();
                if (registration == null) return;

                var userEmail = await _context.Users
                    .Where(u => u.Id == userId)
                    .Select(u => u.Email)
                    .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;
                var orgSyncId = await _context.Organizations
                    .Where(o => o.Id == organizationId)
                    .Select(o => o.SyncId)
                    .FirstOrDefaultAsync(cancellationToken);

                // No LastSyncedUtc => a full server-side pull. No Scope => the full
                // set the server decides to return.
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

                // Unlike the main pull, this loop ignores reminder removal ids and conflict
                // counts; it only totals applied rows for the final log line.
                var deferred = new List<(string EntityType, SyncEntityData Data)>();
                var pulledTypes = new HashSet<string>();
                int applied = 0;

                // Accept equal-timestamp rows for the whole loop, including the deferred-FK
                // retries; the flag is always cleared so no other pull is affected.
                _catchupAcceptEqual = true;
                // The finally clears the shared flag on every exit, including the return on a
                // failed page and any exception thrown by a send or an apply.
                try
                {
                while (true)
                {
                    // There is no YieldOrgLockAsync call between pages here, unlike the pull
                    // SyncAsync starts with yielding enabled.
                    var pullResponse = await SendPullRequestAsync(pullRequest, CurrentApiToken(registration), cancellationToken);
                    if (!pullResponse.Success)
                    {
                        _logger.LogWarning("Schema catch-up pull failed for org {OrgId}: {Error} — will retry next sync session",
                            organizationId, pullResponse.Error);
                        return; // leave the tracker's pending list intact
                    }

                    if (pullResponse.Entities != null && pullResponse.Entities.Any())
                    {
                        foreach (var k in pullResponse.Entities.Keys) pulledTypes.Add(k);
                        var r = await ApplyPulledEntitiesAsync(pullResponse.Entities, organizationId, cancellationToken, deferred);
                        applied += r.Item1;
                    }

                    if (!pullResponse.HasMore) break;
                    pullRequest.ContinuationToken = pullResponse.ContinuationToken;
                }

                // Re-apply deferred FK-invalid rows now that the full snapshot is loaded
                int deferRound = 0;
                // Same bounded retry as in PullChangesAsync, but rows still deferred afterwards
                // are neither counted nor logged here.
                while (deferred.Count > 0 && deferRound < 3)
                {
                    deferRound++;
                    var batch = deferred
                        .GroupBy(d => d.EntityType)
                        .ToDictionary(g => g.Key, g => g.Select(d => d.Data).ToList());
                    var beforeCount = deferred.Count;
                    deferred.Clear();
                    var r = await ApplyPulledEntitiesAsync(batch, organizationId, cancellationToken, deferred);
                    applied += r.Item1;
                    if (deferred.Count >= beforeCount) break;
                }
                }
                finally
                {
                    // Cleared before the array-FK pass, so that pass and all later pulls run with
                    // normal timestamp handling.
                    _catchupAcceptEqual = false;
                }

                // Same array-FK resolution as the normal pull path.
                if (pulledTypes.Count > 0)
                {
                    // Unlike the main pull, this runs whenever any type came back, even if no row
                    // was applied.
                    var arrayTables = pulledTypes
                        .Select(GetTableNameFromEntityType)
                        .Where(t => t != null)
                        .ToHashSet()!;
                    var arrayMisses = new List<Flex.Models.PendingFkResolution>();
                    await PostPullResolveArrayFKsAsync(arrayTables!, arrayMisses, cancellationToken);
                    await DrainPendingFkResolutionsAsync(arrayMisses, includePersistedQueue: true, cancellationToken: cancellationToken);
                }

                // Reached only after every page succeeded and the FK steps returned. An exception
                // from those steps skips it and goes to the catch, so the types stay pending.
                _catchupTracker.MarkOrganizationComplete(organizationId);
                _logger.LogInformation("Schema catch-up finished for org {OrgId}: {Applied} rows re-applied",
                    organizationId, applied);
            }
            catch (Exception ex)
            {
                // Swallowed so that SyncAsync goes on with its duplicate check result, push and
                // pull as usual.
                _logger.LogWarning(ex, "Schema catch-up failed for org {OrgId} — will retry next sync session", organizationId);
            }
        }

        /// <summary>
        /// Runs a full round for one organization in this order: lock, duplicate SyncId guard,
        /// catch-up, optional full re-push, recent-sync gate, push, pull, watermark update, remote
        /// status report. It returns Success true without syncing when another round for the same
        /// organization holds the lock, or when the tracker says no sync is needed and forceSync is
        /// false.
        /// </summary>
        public async Task<SyncResult> SyncAsync(int organizationId, string userId, bool forceSync = false, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new SyncResult();

            // One SemaphoreSlim per organization is created on first use and kept in the map.
            // WaitAsync(0) tries without waiting, so a concurrent caller returns at once instead
            // of queueing. A token that is already cancelled makes WaitAsync throw here, before
            // the try, so that exception reaches the caller.
            var orgLock = _orgSyncLocks.GetOrAdd(organizationId, _ => new SemaphoreSlim(1, 1));
            if (!await orgLock.WaitAsync(0, cancellationToken))
            {
                _logger.LogInformation("Sync already in progress for org {OrgId}, skipping concurrent request", organizationId);
                result.Success = true;
                return result;
            }

            // Incremented only once the lock is held, and decremented in finally with a floor of
            // zero. IsSyncSessionActive therefore reports true while a round is between these two
            // points.
            _activeSyncSessions.AddOrUpdate(organizationId, 1, (_, n) => n + 1);

            try
            {
                // All organizations are loaded so the duplicate check can compare in memory. If
                // organizationId is not found, syncOrg is null and the check is skipped.
                var allOrgs = await _context.Organizations.ToListAsync(cancellationToken);
                var syncOrg = allOrgs.FirstOrDefault(o => o.Id == organizationId);

                // Invariant: org.SyncId is the single source of truth for pull/push
                // org matching, so two local orgs must never share one. If they do,
                // the round is skipped until the duplicate is fixed.
                var syncIdDuplicate = syncOrg != null && syncOrg.SyncId != Guid.Empty
                    ? allOrgs.FirstOrDefault(o => o.Id != syncOrg.Id && o.SyncId == syncOrg.SyncId)
                    : null;
                // This and the other early returns inside the try still run the finally (counter,
                // progress, lock). They skip ReportSyncStatusToRemoteAsync, which sits after the
                // try statement.
                if (syncIdDuplicate != null)
                {
                    _logger.LogError(
                        "SYNC ABORTED for org {OrgId} ({OrgName}): its SyncId {SyncId} is also held by local org {DupId} ({DupName}). Duplicate org SyncIds cross-wire pull/push between orgs — fix the data before this org can sync.",
                        syncOrg!.Id, syncOrg.Name, syncOrg.SyncId, syncIdDuplicate.Id, syncIdDuplicate.Name);
                    result.Success = false;
                    result.Errors.Add($"Sync aborted: organization SyncId {syncOrg.SyncId} is duplicated locally (orgs {syncOrg.Id} and {syncIdDuplicate.Id}).");
                    return result;
                }

                // Schema-change catch-up re-pull (after app update); idempotent no-op then
                await RunSchemaCatchupIfPendingAsync(organizationId, userId, cancellationToken);

                // Remote server changed: the pull watermark is invalid and the new
                // server may lack data — re-push everything once so the new target
                // gets a complete copy.
                if (SyncEndpoint.ConsumeFullRepushFlag())
                {
                    // Marks the organization's rows for push and clears its tracker status.
                    // forceSync is set so the NeedsSync gate below cannot skip this round.
                    var reset = await MarkAllOrganizationEntitiesForSyncAsync(organizationId, cancellationToken);
                    _syncTracker.ClearSyncStatus(organizationId);
                    forceSync = true;
                    _logger.LogWarning(
                        "Sync server changed to {Url}: marked {Count} row(s) for a full re-push and reset the pull watermark for org {OrgId}",
                        SyncEndpoint.BaseUrl, reset, organizationId);
                }

                // Catch-up and the re-push check above run before this gate, so they happen even
                // on rounds that skip push and pull.
                if (!forceSync && !_syncTracker.NeedsSync(organizationId))
                {
                    _logger.LogInformation("Organization {OrgId} was recently synced, skipping duplicate sync", organizationId);
                    result.Success = true;
                    return result;
                }

                _logger.LogInformation("Starting full sync for organization {OrgId}, user {UserId}...", organizationId, userId);

                // Push first, then pull
                _syncProgress[organizationId] = new SyncProgress { Phase = "push", StartedUtc = DateTime.UtcNow };
                // Push errors are copied into the result before the success check, so a failed
                // push still reports them. The pull does not run after a failed push.
                var pushResult = await PushChangesAsync(organizationId, userId, yieldOrgLockBetweenBatches: true, cancellationToken: cancellationToken);
                result.EntitiesPushed = pushResult.EntitiesPushed;
                result.Errors.AddRange(pushResult.Errors);

                if (!pushResult.Success)
                {
                    result.Success = false;
                    return result;
                }

                // Phase switches to pull and Batch resets to zero, so the pull's page counter
                // starts again from one.
                if (_syncProgress.TryGetValue(organizationId, out var progressEntry))
                {
                    progressEntry.Phase = "pull";
                    progressEntry.Batch = 0;
                }

                // Captured before the pull starts and stored as the watermark on success, so the
                // next pull asks for changes from a point no later than when this one began.
                var pullStartedUtc = DateTime.UtcNow;
                var pullResult = await PullChangesAsync(organizationId, userId, yieldOrgLockBetweenBatches: true, cancellationToken: cancellationToken);
                result.EntitiesPulled = pullResult.EntitiesPulled;
                result.EntitiesSkipped += pullResult.EntitiesSkipped;
                result.ConflictsDetected += pullResult.ConflictsDetected;
                result.ConflictsResolved += pullResult.ConflictsResolved;
                result.UnresolvedConflicts.AddRange(pullResult.UnresolvedConflicts);
                result.Errors.AddRange(pullResult.Errors);
                // Overall Success follows the pull alone, since reaching this line requires a
                // successful push.
                result.Success = pullResult.Success;

                if (result.Success)
                {
                    // On failure the watermark stays where it was, and only the attempt and
                    // summarized errors are recorded.
                    _syncTracker.SetLastSyncTime(organizationId, pullStartedUtc);
                    SyncEndpoint.RecordSuccessfulSync();
                }
                else
                {
                    _syncTracker.RecordSyncAttempt(organizationId, false, SummarizeErrors(result.Errors));
                }

                _logger.LogInformation("Full sync completed for org {OrgId}. Pushed {Pushed}, Pulled {Pulled}", organizationId, result.EntitiesPushed, result.EntitiesPulled);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, cancellation included, ends here and is
                // recorded as a failed attempt.
                _logger.LogError(ex, "Full sync failed for org {OrgId}", organizationId);
                result.Success = false;
                result.Errors.Add(ex.Message);
                _syncTracker.RecordSyncAttempt(organizationId, false, SummarizeErrors(result.Errors));
            }
            finally
            {
                // The progress entry is removed only when no other session is still counted for
                // this organization. The lock is released after that bookkeeping.
                _activeSyncSessions.AddOrUpdate(organizationId, 0, (_, n) => Math.Max(0, n - 1));
                if (!IsSyncSessionActive(organizationId))
                    _syncProgress.TryRemove(organizationId, out _);
                orgLock.Release();
                stopwatch.Stop();
                result.Duration = stopwatch.Elapsed;
            }

            // Runs after the lock is released, only for rounds that reach the end of the try or
            // pass through the catch, and passes along the skipped-row count.
            await ReportSyncStatusToRemoteAsync(result.Success, SummarizeErrors(result.Errors), result.EntitiesSkipped, cancellationToken);

            return result;
        }

        /// <summary>True while a push/pull session is running for the org.</summary>
        public static bool IsSyncSessionActive(int organizationId)
            => _activeSyncSessions.TryGetValue(organizationId, out var n) && n > 0;

        /// <summary>Whether a sync is needed for the organization (delegates to the sync tracker).</summary>
        public bool NeedsSyncForOrganization(int organizationId)
        {
            return _syncTracker.NeedsSync(organizationId);
        }

        public async Task<int> InitializeSyncIdsAsync(CancellationToken cancellationToken = default)
        {
            var count = 0;

            _logger.LogInformation("Initializing SyncIds for existing records...");

            await Task.CompletedTask;

            _logger.LogInformation("Initialized SyncIds for {Count} records", count);
            return count;
        }

    }
}
