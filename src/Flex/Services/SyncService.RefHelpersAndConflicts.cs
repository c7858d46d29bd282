/*
 * Turns local integer keys into SyncId references for outbound sync payloads, reports each sync
 * run's outcome to the server, and resolves pushes the server rejected. The key helpers read
 * `_context` and either edit a payload dictionary in place or return SyncIds, giving null on
 * empty, missing or unparseable input. The two handlers first clear the pending flags of the
 * rejected local rows and save that with sync tracking suppressed. Only then do they apply the
 * server's copy, taken from the response or re-fetched, with `_forceApplyOverwrite` and
 * `SuppressSyncFieldUpdates` both set. Both flags are reset in finally blocks so that later saves
 * behave normally.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Reflection;
using System.Threading;
using Flex.Extensions;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Removes both the PascalCase and the camelCase form of each given key.
    /// </summary>
    private void RemoveLocalFKs(Dictionary<string, object> dict, params string[] keys)
    {
        // Each key must be non-empty, because `key[0]` throws on an empty string; removing a key
        // that is not present does nothing.
        foreach (var key in keys)
        {
            dict.Remove(key);
            // Lowercases only the first character, so "ItemId" also removes "itemId".
            var camel = char.ToLowerInvariant(key[0]) + key[1..];
            dict.Remove(camel);
        }
    }
    /// <summary>
    /// A null related entity leaves the dictionary unchanged, so any existing value under the key
    /// stays.
    /// </summary>
    private void AddSyncIdRef(Dictionary<string, object> dict, string syncIdKey, ISyncable? relatedEntity)
    {
        if (relatedEntity != null)
        {
            dict[syncIdKey] = relatedEntity.SyncId;
        }
    }
    /// <summary>
    /// Treats both null and `Guid.Empty` as having no reference, so an empty Guid is never written
    /// into the payload.
    /// </summary>
    private void AddSyncIdRefIfLoaded(Dictionary<string, object> dict, string syncIdKey, Guid? syncId)
    {
        if (syncId is not null && syncId != Guid.Empty)
        {
            dict[syncIdKey] = syncId.Value;
        }
    }
    /// <summary>
    /// Reads a JSON array of category ids, for example "[3,7]", and returns a JSON array of the
    /// SyncIds of the rows found. Ids with no matching row are dropped silently, and the order
    /// follows the query rather than the input. Any parse or query exception returns null. If ids
    /// are given but none match, the result is "[]" rather than null.
    /// </summary>
    private string? ConvertCategoryIdArrayToSyncIdArray(string? jsonIdArray)
    {
        if (string.IsNullOrEmpty(jsonIdArray)) return null;
        
        try
        {
            var ids = JsonSerializer.Deserialize<List<int>>(jsonIdArray);
            if (ids == null || ids.Count == 0) return null;
            
            var syncIds = _context.ItemCategories
                .Where(c => ids.Contains(c.Id))
                .Select(c => c.SyncId)
                .ToList();
            
            return JsonSerializer.Serialize(syncIds);
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Uses comma-separated text in both directions, so "4,9" becomes two SyncIds joined by commas.
    /// An empty segment such as "4,,9" makes `int.Parse` throw, and the catch turns that into null.
    /// </summary>
    private string? ConvertItemIdArrayToSyncIdArray(string? csvIdArray)
    {
        if (string.IsNullOrEmpty(csvIdArray)) return null;
        
        try
        {
            var ids = csvIdArray.Split(',').Select(int.Parse).ToList();
            if (ids.Count == 0) return null;
            
            // `IgnoreQueryFilters` also matches item rows that the context's global query filters
            // would hide, as `LookupItemSyncId` does.
            var syncIds = _context.Items.IgnoreQueryFilters()
                .Where(i => ids.Contains(i.Id))
                .Select(i => i.SyncId)
                .ToList();
            
            // When no ids match, the result is null, not an empty string.
            return syncIds.Count > 0 ? string.Join(",", syncIds) : null;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Uses the same JSON-array form as the category converter, but for invoices, and returns "[]"
    /// when none match.
    /// </summary>
    private string? ConvertInvoiceIdArrayToSyncIdArray(string? jsonIdArray)
    {
        if (string.IsNullOrEmpty(jsonIdArray)) return null;
        try
        {
            var ids = JsonSerializer.Deserialize<List<int>>(jsonIdArray);
            if (ids == null || ids.Count == 0) return null;
            var syncIds = _context.Invoices.Where(i => ids.Contains(i.Id)).Select(i => i.SyncId).ToList();
            return JsonSerializer.Serialize(syncIds);
        }
        catch { return null; }
    }
    /// <summary>
    /// Each lookup returns null for a null id without querying. Projecting to `Guid?` makes
    /// `FirstOrDefault` give null, not `Guid.Empty`, when no row has that id.
    /// </summary>
    private Guid? LookupJobSyncId(int? localId) =>
        localId is { } val ? _context.Jobs.Where(j => j.Id == val).Select(j => j.SyncId as Guid?).FirstOrDefault() : null;
    private Guid? LookupTransferSyncId(int? localId) =>
        localId is { } val ? _context.LocationTransferLogs.Where(t => t.Id == val).Select(t => t.SyncId as Guid?).FirstOrDefault() : null;
    private Guid? LookupInvoiceSyncId(int? localId) =>
        localId is { } val ? _context.Invoices.Where(i => i.Id == val).Select(i => i.SyncId as Guid?).FirstOrDefault() : null;
    private Guid? LookupPurchaseOrderSyncId(int? localId) =>
        localId is { } val ? _context.PurchaseOrders.Where(po => po.Id == val).Select(po => po.SyncId as Guid?).FirstOrDefault() : null;
    private Guid? LookupLocationSyncId(int? localId) =>
        localId is { } val ? _context.Locations.Where(l => l.Id == val).Select(l => l.SyncId as Guid?).FirstOrDefault() : null;
    private Guid? LookupItemSyncId(int? localId) =>
        localId is { } val ? _context.Items.IgnoreQueryFilters().Where(i => i.Id == val).Select(i => i.SyncId as Guid?).FirstOrDefault() : null;
    /// <summary>
    /// Matches the value against user Id first, then Email, then UserName, and returns the first
    /// match; null or empty input returns null without querying.
    /// </summary>
    private Guid? LookupUserSyncIdByUserId(string? userId)
    {
        if (string.IsNullOrEmpty(userId))
            return null;

        var syncId = _context.Users.Where(u => u.Id == userId).Select(u => u.SyncId as Guid?).FirstOrDefault();
        if (syncId.HasValue)
            return syncId;

        syncId = _context.Users.Where(u => u.Email == userId).Select(u => u.SyncId as Guid?).FirstOrDefault();
        if (syncId.HasValue)
            return syncId;

        return _context.Users.Where(u => u.UserName == userId).Select(u => u.SyncId as Guid?).FirstOrDefault();
    }
    /// <summary>
    /// Removes the three keys in both PascalCase and camelCase, since the payload may carry either
    /// form.
    /// </summary>
    private void RemoveSensitiveFields(Dictionary<string, object> dict)
    {
        dict.Remove("squareAccessToken");
        dict.Remove("squareApplicationId");
        dict.Remove("squareLocationId");
        dict.Remove("SquareAccessToken");
        dict.Remove("SquareApplicationId");
        dict.Remove("SquareLocationId");
    }
    /// <summary>
    /// The app version baked into the assembly at build time — used when reporting sync status.
    /// Strips the auto-appended "+commit-hash" suffix.
    /// </summary>
    private static string GetAppVersion()
    {
        // Reads the informational version: "1.4.2+abc123" becomes "1.4.2", and a missing attribute
        // gives "unknown".
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;

        var v = informational ?? "unknown";
        var plusIndex = v.IndexOf('+');
        return plusIndex >= 0 ? v[..plusIndex] : v;
    }
    /// <summary>
    /// Summarises per-row sync errors for the status report — the first few, joined and capped.
    /// </summary>
    private static string? SummarizeErrors(IReadOnlyCollection<string> errors)
    {
        // For example, five errors give the first three joined with "; ", cut to 500 characters if
        // the joined text is longer.
        if (errors is null || errors.Count == 0)
            return null;

        var joined = string.Join("; ", errors.Take(3));
        return joined.Length > 500 ? joined[..500] : joined;
    }
    /// <summary>
    /// Reports sync status to the remote server.
    /// Uses short timeout - failures are logged but don't affect sync result.
    /// </summary>
    private async Task ReportSyncStatusToRemoteAsync(bool success, string? error, int skippedEntities, CancellationToken cancellationToken)
    {
        // Every exception, including the timeout, is logged at Debug level and swallowed, so
        // reporting never changes the outcome of the sync.
        try
        {
            var regInfo = _deviceRegistrationService.GetRegistrationInfo();
            // A device with no registration or no API token skips the report.
            if (regInfo == null || string.IsNullOrEmpty(regInfo.ApiToken))
                return;

            var baseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(baseUrl))
                return;

            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", regInfo.ApiToken);

            var statusJson = JsonSerializer.Serialize(new
            {
                deviceId = regInfo.DeviceId,
                success = success,
                error = success ? null : error,
                appVersion = _appVersion,
                skippedEntities = skippedEntities,
            }, _jsonOptions);

            var content = new StringContent(statusJson, System.Text.Encoding.UTF8, "application/json");
            // The request is cancelled by the caller's token or after 10 seconds, whichever comes
            // first.
            using var reportCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            reportCts.CancelAfter(TimeSpan.FromSeconds(10));
            using var statusResponse = await httpClient.PostAsync($"{baseUrl}/api/sync/report-status", content, reportCts.Token);
            // The response body is read only for a 401 and passed to `DetectDeviceRevocation`;
            // other statuses are ignored.
            if (statusResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var body = await statusResponse.Content.ReadAsStringAsync(reportCts.Token);
                DetectDeviceRevocation(statusResponse.StatusCode, body, regInfo.ApiToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sync status report to remote failed (non-fatal)");
        }
    }
    /// <summary>
    /// Handles only failures whose Code matches `IllegalTransitionCode`, ignoring case. It takes
    /// the distinct, non-empty SyncIds of those failures. It stops the matching local jobs from
    /// pushing again, re-pulls those ids through the callback, and applies them with forced
    /// overwrite. It returns the number of rows applied.
    /// </summary>
    public async Task<int> HandleIllegalTransitionFailuresAsync(
        IEnumerable<SyncEntityFailure>? failures,
        Func<IReadOnlyList<Guid>, CancellationToken, Task<Dictionary<string, List<SyncEntityData>>>> refetchJobsAsync,
        CancellationToken cancellationToken)
    {
        var syncIds = (failures ?? Enumerable.Empty<SyncEntityFailure>())
            .Where(f => string.Equals(f.Code, IllegalTransitionCode, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.SyncId)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // With no matching failures, returns 0 without touching the database or calling the
        // callback.
        if (syncIds.Count == 0) return 0;

        var jobs = await _context.Jobs.Where(j => syncIds.Contains(j.SyncId)).ToListAsync(cancellationToken);
        foreach (var row in jobs)
        {
            _logger.LogWarning(
                "Job {JobNumber} ({SyncId}): the server rejected this device's status change as an " +
                "illegal transition. Dropping the pending push and re-pulling the job from the server.",
                row.JobNumber, row.SyncId);
            // Clearing `IsPendingSync` drops this device's rejected change so the job is not
            // pushed again.
            row.IsPendingSync = false;
        }

        // Rejected jobs that are not present locally are still re-fetched below.
        foreach (var unresolved in syncIds.Where(id => jobs.All(j => j.SyncId != id)))
        {
            _logger.LogWarning(
                "Illegal-transition rejection for job {SyncId}, which no longer exists locally — re-fetching anyway.",
                unresolved);
        }

        // SuppressSyncFieldUpdates: this save only drops the pending flags and must not mark
        // the rows as fresh outbound changes again.
        if (jobs.Count > 0)
        {
            _context.SuppressSyncFieldUpdates = true;
            try { await _context.SaveChangesAsync(cancellationToken); }
            finally { _context.SuppressSyncFieldUpdates = false; }
        }

        // Re-pull the exact syncIds; server is now the sole source of truth for these rows.
        var entities = await refetchJobsAsync(syncIds, cancellationToken);
        // The pending flags are already saved as cleared, so an empty re-pull still leaves the
        // local change dropped.
        if (entities is null || entities.Count == 0)
        {
            _logger.LogWarning(
                "Illegal-transition re-pull returned nothing for {Count} job(s) — the next normal pull will bring them up to date.",
                syncIds.Count);
            return 0;
        }

        int applied = 0;
        // Both flags stay set across every apply and the single save below, and are reset even if
        // an apply throws.
        _forceApplyOverwrite = true;
        _context.SuppressSyncFieldUpdates = true;
        try
        {
            foreach (var (entityType, list) in entities)
            {
                foreach (var entityData in list)
                {
                    // Skips any row the callback returns that was not among the rejected ids.
                    if (!syncIds.Contains(entityData.SyncId)) continue;
                    if (await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                        applied++;
                }
            }
            // Saves once after all applies; nothing is saved when no row applied.
            if (applied > 0) await _context.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            _forceApplyOverwrite = false;
            _context.SuppressSyncFieldUpdates = false;
        }
        _logger.LogWarning(
            "Illegal-transition re-pull applied server state to {Applied} of {Requested} job(s).",
            applied, syncIds.Count);
        return applied;
    }
    /// <summary>
    /// Logs every conflict first. Conflicts not marked "server_wins", those with an empty SyncId,
    /// and those of unknown entity type go into `UnresolvedConflicts`. For the rest, the pending
    /// state is cleared per entity type and saved. The server copy is then applied, or re-fetched
    /// in bulk when the conflict carries no data. Each success adds to both the returned count and
    /// `result.ConflictsResolved`.
    /// </summary>
    public async Task<int> HandleServerWinsConflictsAsync(
        IEnumerable<SyncPushConflict>? conflicts,
        Func<string, IReadOnlyList<Guid>, CancellationToken, Task<Dictionary<string, List<SyncEntityData>>>> refetchAsync,
        SyncResult result,
        CancellationToken cancellationToken)
    {
        var serverWins = new List<(SyncPushConflict Conflict, string TableName)>();
        foreach (var conflict in conflicts ?? Enumerable.Empty<SyncPushConflict>())
        {
            _logger.LogWarning(
                "Sync conflict for {EntityType} {SyncId}: local v{LocalVersion} vs server v{ServerVersion} ({Resolution})",
                conflict.EntityType, conflict.SyncId, conflict.LocalVersion, conflict.ServerVersion, conflict.Resolution);

            if (!string.Equals(conflict.Resolution, "server_wins", StringComparison.OrdinalIgnoreCase)
                || conflict.SyncId == Guid.Empty)
            {
                result.UnresolvedConflicts.Add((conflict, $"Conflict not auto-resolved: {conflict.Resolution}"));
                continue;
            }

            // `NormalizeEntityTypeName` returns null for a type it does not recognise.
            var tableName = NormalizeEntityTypeName(conflict.EntityType);
            if (tableName is null)
            {
                _logger.LogError("Sync conflict for unknown entity type {EntityType} {SyncId} cannot be resolved locally",
                    conflict.EntityType, conflict.SyncId);
                result.UnresolvedConflicts.Add((conflict, $"Unknown entity type: {conflict.EntityType}"));
                continue;
            }

            serverWins.Add((conflict, tableName));
        }

        if (serverWins.Count == 0) return 0;

        // Clear the pending state of the rejected local rows, per entity type in bulk.
        var cleared = 0;
        // Grouping by table lets `ClearPendingSyncBySyncIdAsync` run once per entity type with
        // distinct ids; the counts it returns are summed.
        foreach (var group in serverWins.GroupBy(c => c.TableName))
        {
            cleared += await ClearPendingSyncBySyncIdAsync(
                group.Key, group.Select(c => c.Conflict.SyncId).Distinct().ToList(), cancellationToken);
        }

        // Saves only when at least one row was cleared, with tracking suppressed so the cleared
        // rows are not stamped as new outbound changes.
        if (cleared > 0)
        {
            _context.SuppressSyncFieldUpdates = true;
            try
            {
                await _context.SaveChangesAsync(cancellationToken);
            }
            finally
            {
                _context.SuppressSyncFieldUpdates = false;
            }
            _logger.LogWarning("Dropped {Count} locally pending row(s) the server rejected (server wins); taking the server's copy.", cleared);
        }

        // Apply the server's copy from the response. Conflicts without server data are
        // re-fetched by syncId in one bulk call per entity type.
        var resolved = 0;
        var needFetch = new List<(SyncPushConflict Conflict, string TableName)>();
        foreach (var (conflict, tableName) in serverWins)
        {
            if (conflict.ServerData is null)
            {
                needFetch.Add((conflict, tableName));
                continue;
            }

            // The server's version and data from the conflict are wrapped as if they came from a
            // normal pull.
            var entityData = new SyncEntityData
            {
                SyncId = conflict.SyncId,
                SyncVersion = conflict.ServerVersion,
                Data = conflict.ServerData,
            };

            // `ApplyServerRowAsync` saves each row separately, so a failure on one row does not
            // undo rows already applied.
            if (await ApplyServerRowAsync(tableName, entityData, cancellationToken))
            {
                resolved++;
                result.ConflictsResolved++;
                _logger.LogInformation("Resolved conflict for {EntityType} {SyncId} by accepting server version v{Version}",
                    tableName, conflict.SyncId, conflict.ServerVersion);
            }
            else
            {
                result.UnresolvedConflicts.Add((conflict, "Failed to apply server version locally"));
            }
        }

        foreach (var group in needFetch.GroupBy(c => c.TableName))
        {
            // `GetTableNameFromEntityType` maps the normalised name to the table name the re-fetch
            // callback takes.
            var table = GetTableNameFromEntityType(group.Key);
            var ids = group.Select(c => c.Conflict.SyncId).Distinct().ToList();
            Dictionary<string, List<SyncEntityData>>? fetched = null;
            // A failed re-fetch is only logged; `fetched` stays null, so every conflict in this
            // group ends up unresolved.
            try
            {
                fetched = await refetchAsync(table, ids, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Conflict re-fetch of {Count} {Table} row(s) failed", ids.Count, table);
            }

            // Normalize the entity type keys of the response.
            var applied = new HashSet<Guid>();
            foreach (var (entityType, rows) in fetched ?? new Dictionary<string, List<SyncEntityData>>())
            {
                // Response keys that cannot be normalised are passed on unchanged.
                var normalized = NormalizeEntityTypeName(entityType) ?? entityType;
                foreach (var entity in rows)
                {
                    // Skips returned rows whose SyncId was not requested for this group.
                    if (!ids.Contains(entity.SyncId)) continue;
                    if (await ApplyServerRowAsync(normalized, entity, cancellationToken))
                        applied.Add(entity.SyncId);
                }
            }

            // For example, three conflicts with two rows applied add 2 to `resolved`, and the
            // third is recorded as unresolved.
            foreach (var (conflict, _) in group)
            {
                if (applied.Contains(conflict.SyncId))
                {
                    resolved++;
                    result.ConflictsResolved++;
                    _logger.LogInformation("Resolved conflict for {EntityType} {SyncId} by re-fetching server version v{Version}",
                        group.Key, conflict.SyncId, conflict.ServerVersion);
                }
                else
                {
                    result.UnresolvedConflicts.Add((conflict,
                        "Local edit dropped (server wins); the server row was not available to re-fetch — the next pull brings it"));
                }
            }
        }

        return resolved;
    }
    /// <summary>
    /// Brackets a single ApplySingleEntityAsync with the flags a server-copy application
    /// needs: forced overwrite (the server's copy wins — set around the apply AND the save)
    /// and sync-tracking suppression (applying must not re-stamp the row as a fresh outbound
    /// change). Both are reset in the finally so the next queued save behaves normally.
    /// </summary>
    private async Task<bool> ApplyServerRowAsync(string entityType, SyncEntityData entityData,
        CancellationToken cancellationToken)
    {
        _forceApplyOverwrite = true;
        _context.SuppressSyncFieldUpdates = true;
        try
        {
            // A false result from the apply returns false without saving.
            if (!await ApplySingleEntityAsync(entityType, entityData, cancellationToken))
                return false;
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // Catching here lets callers record the conflict as unresolved and keep processing the
            // rest, instead of aborting the whole loop.
            _logger.LogError(ex, "Error applying server row for {EntityType} {SyncId}", entityType, entityData.SyncId);
            return false;
        }
        finally
        {
            _forceApplyOverwrite = false;
            _context.SuppressSyncFieldUpdates = false;
        }
    }
}
