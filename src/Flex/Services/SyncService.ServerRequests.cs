/*
 * Handles the HTTP exchanges between this device and the sync server (push, pull, finalize-push,
 * fetch-by-SyncId and ledger-entry upload) and applies local consequences of the results. Each
 * call creates the named "SyncApi" client, sets a Bearer token, posts JSON serialized with
 * _jsonOptions and reads the body as a string. Failed responses go through shared checks:
 * DetectDeviceRevocation flags revocation, superseded tokens and organization mismatches,
 * ThrowIfDeviceRevoked turns a revocation into DeviceRevokedException, and
 * SignOutUnknownSyncUserAsync ends sessions for a user the server no longer knows. The local side
 * uses _context to clear IsPendingSync flags by SyncId, delete confirmed ledger rows and mark
 * pulled rows as synced.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Service for syncing data with the online server
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Maps an entity type name to the spelling GetTableNameFromEntityType accepts, trying it as
    /// given and then with its first letter lower-cased; for example, if "Customers" gives no table
    /// but "customers" does, the result is "customers". Null, empty, whitespace or unmatched names
    /// return null.
    /// </summary>
    private static string? NormalizeEntityTypeName(string? entityType)
    {
        if (string.IsNullOrWhiteSpace(entityType)) return null;

        var tableName = GetTableNameFromEntityType(entityType);
        if (tableName is not null) return entityType;

        // For a one-character name the range [1..] is empty, so only the lower-cased letter is
        // tried.
        var camelCase = char.ToLowerInvariant(entityType[0]) + entityType[1..];
        tableName = GetTableNameFromEntityType(camelCase);
        return tableName is null ? null : camelCase;
    }

    /// <summary>
    /// Clears IsPendingSync on the rows of one entity type whose SyncId is in syncIds and returns
    /// how many changed. The CLR type is only known at run time, so it is resolved here and the
    /// work is handed to the generic overload by reflection.
    /// </summary>
    private async Task<int> ClearPendingSyncBySyncIdAsync(
        string entityType,
        List<Guid> syncIds,
        CancellationToken cancellationToken)
    {
        var tableName = GetTableNameFromEntityType(entityType);
        // An unknown entity type or an empty id list returns 0 before any reflection or query.
        if (tableName is null || syncIds.Count == 0) return 0;

        // First choice: a DbSet<T> property on ApplicationDbContext whose name equals the table
        // name, ignoring case.
        var dbSetProperty = typeof(ApplicationDbContext)
            .GetProperties()
            .FirstOrDefault(p => string.Equals(p.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                                 p.PropertyType.IsGenericType &&
                                 p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>));

        // Fallback when no such property exists: the model entity whose mapped table name matches,
        // ignoring case.
        var entityClrType = dbSetProperty?.PropertyType.GetGenericArguments()[0]
            ?? _context.Model.GetEntityTypes()
                .FirstOrDefault(et => string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
                ?.ClrType;

        // The generic overload requires ISyncable (for SyncId and IsPendingSync), so any other
        // type is logged and skipped with 0.
        if (entityClrType == null || !typeof(ISyncable).IsAssignableFrom(entityClrType))
        {
            _logger.LogWarning("Cannot clear pending flag for {EntityType}: no syncable CLR type for table {Table}",
                entityType, tableName);
            return 0;
        }

        // NonPublic | Instance is needed because the target is a private instance method; Invoke
        // returns the Task<int> as object, which is cast and awaited.
        var method = typeof(SyncService).GetMethod(nameof(ClearPendingSyncGenericAsync),
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var generic = method.MakeGenericMethod(entityClrType);
        return await (Task<int>)generic.Invoke(this, [syncIds, cancellationToken])!;
    }

    /// <summary>
    /// Loads matching rows, including those hidden by global query filters, and flips their flag in
    /// memory; nothing is saved here, so the change reaches the database only when the context is
    /// saved later.
    /// </summary>
    private async Task<int> ClearPendingSyncGenericAsync<TEntity>(List<Guid> syncIds, CancellationToken cancellationToken)
        where TEntity : class, ISyncable
    {
        // Filtering on IsPendingSync makes the count reflect rows actually changed: with syncIds
        // {a, b, c} where only a and c are pending, the result is 2.
        var entities = await _context.Set<TEntity>()
            .IgnoreQueryFilters()
            .Where(e => syncIds.Contains(e.SyncId) && e.IsPendingSync)
            .ToListAsync(cancellationToken);

        foreach (var entity in entities)
            entity.IsPendingSync = false;

        return entities.Count;
    }

    /// <summary>
    /// Fetches FULL entity rows from the sync server by SyncId, for entities the push handler skipped
    /// because this device's copy was older than the server's. This lets an older device pull the
    /// ROW it skipped and update its local copy in the same round trip.
    /// </summary>
    private async Task<Dictionary<string, List<SyncEntityData>>?> FetchEntitiesBySyncIdAsync(
        string tableName, IReadOnlyList<Guid> syncIds, DeviceRegistrationInfo registration, string userEmail, Guid orgSyncId,
        CancellationToken cancellationToken)
    {
        // An empty id list or no configured server URL skips the request and returns null, as do
        // HTTP failures, unsuccessful replies and caught exceptions.
        if (syncIds.Count == 0) return null;

        var syncServerUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(syncServerUrl)) return null;

        try
        {
            // The request asks for a single table, keyed by the name passed in, with all requested
            // ids.
            var request = new SyncFetchRequest
            {
                DeviceId = registration.DeviceId,
                UserEmail = userEmail,
                OrganizationSyncId = orgSyncId,
                Entities = new Dictionary<string, List<Guid>> { [tableName] = syncIds.ToList() }
            };

            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            // The token actually sent is kept so the revocation check can tell whether the server
            // refused this exact token.
            var sentToken = CurrentApiToken(registration);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", sentToken);

            var jsonContent = new StringContent(JsonSerializer.Serialize(request, _jsonOptions), Encoding.UTF8, "application/json");
            using var httpResponse = await httpClient.PostAsync($"{syncServerUrl}/api/sync/fetch-entities", jsonContent, cancellationToken);
            var content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!httpResponse.IsSuccessStatusCode)
            {
                // A revocation throws here and leaves through the rethrow below; any other refusal
                // is logged and gives null.
                ThrowIfDeviceRevoked(httpResponse.StatusCode, content, sentToken);
                _logger.LogWarning("Fetch-by-SyncId for {Table} returned HTTP {Status}", tableName, (int)httpResponse.StatusCode);
                return null;
            }

            var response = JsonSerializer.Deserialize<SyncFetchResponse>(content, _jsonOptions);
            if (response is null || !response.Success)
            {
                _logger.LogWarning("Fetch-by-SyncId for {Table} unsuccessful: {Error}", tableName, response?.Error ?? "no response");
                return null;
            }
            return response.Entities;
        }
        catch (DeviceRevokedException)
        {
            // Revocation must reach the caller to stop the sync, so it is rethrown rather than
            // swallowed by the general catch that follows.
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation included, is logged as a warning and the method
            // returns null.
            _logger.LogWarning(ex, "Fetch-by-SyncId for {Table} failed", tableName);
        }
        return null;
    }

    /// <summary>
    /// Classifies a failed response and returns true only for a real revocation, after recording
    /// it. The checks run in a fixed order: superseded token, organization mismatch (logged only),
    /// then revocation.
    /// </summary>
    private bool DetectDeviceRevocation(System.Net.HttpStatusCode statusCode, string? responseBody, string? sentToken)
    {
        // A request carrying a token the server already replaced is a stale request, not a real
        // revocation — report revoked WITHOUT touching local state, and only clear the registration
        // when no newer token is stored (a clock-skew race must not nuke a fresh re-registration).
        if (DeviceRevocationFlag.IsSupersededResponse(statusCode, responseBody))
        {
            // ClearRegistrationIfToken is given the token this request carried, so a registration
            // holding a different, newer token is left alone.
            if (_deviceRegistrationService.ClearRegistrationIfToken(sentToken))
                _logger.LogError("Sync server rejected this device's token as superseded (a newer token was issued for it). " +
                                 "The device registration was cleared; sign in again to re-register. Local data is kept.");
            else
                _logger.LogWarning("A request with an older device token was refused as superseded; the newer token " +
                                   "already stored is kept (the next sync uses it)");
            // Returning false keeps callers such as ThrowIfDeviceRevoked from throwing for a
            // superseded token.
            return false;
        }

        // A mismatch is only logged here and does not return, so the revocation test below still
        // runs on the same response.
        if (DeviceOrgMismatch.IsMismatchResponse(statusCode, responseBody))
        {
            _logger.LogError(
                "The sync server refused this device for this organization (device_org_mismatch): this install is " +
                "registered to a different organization, or its registration has no organization. Ask an administrator " +
                "to fix the device's organization on the sync server, or re-register this install: close Flex, delete " +
                "device_registration.json from the data folder (local data is kept) and sign in again.");
        }

        if (!DeviceRevocationFlag.IsRevocationResponse(statusCode, responseBody))
            return false;

        var registration = _deviceRegistrationService.GetRegistrationInfo();
        // The device name recorded with the flag falls back to the machine name when there is no
        // registration or its name is empty.
        var deviceName = string.IsNullOrEmpty(registration?.DeviceName) ? Environment.MachineName : registration!.DeviceName;

        // The flag is written against the registration file's path, so the revoked state outlives
        // this request.
        DeviceRevocationFlag.Write(_deviceRegistrationService.RegistrationFilePath, deviceName, _logger);
        return true;
    }

    /// <summary>
    /// The API token currently stored for this device, falling back to the given registration's token.
    /// </summary>
    private string CurrentApiToken(DeviceRegistrationInfo registration)
    {
        // Reading the stored registration again means a token replaced after the caller read
        // registration is the one sent; the passed registration's token is used only when none is
        // stored.
        var currentToken = _deviceRegistrationService.GetRegistrationInfo()?.ApiToken;
        return string.IsNullOrEmpty(currentToken) ? registration.ApiToken : currentToken;
    }

    // ——— Sign out a local user the server no longer recognizes ———

    /// <summary>
    /// The sync server answers 401 <c>user_not_found</c> when the email this device sent maps to no
    /// server user (the account's address was changed elsewhere). The device recovers by ending that
    /// user's synced sessions here, so the next sign-in uses the account's current email.
    /// </summary>
    private async Task SignOutUnknownSyncUserAsync(
        System.Net.HttpStatusCode statusCode, string? responseBody, string? userEmail, CancellationToken ct)
    {
        // All three must hold: HTTP 401, a non-empty email, and a body containing UserNotFoundCode
        // ignoring case. A null body makes the Contains test null, which is not true, so the
        // method returns.
        if (statusCode != System.Net.HttpStatusCode.Unauthorized
            || string.IsNullOrEmpty(userEmail)
            || responseBody?.Contains(UserNotFoundCode, StringComparison.OrdinalIgnoreCase) != true)
            return;

        try
        {
            // The returned count is the number of rows EndSyncedSessionsAsync reports removing,
            // logged with the warning.
            var removed = await UserAddressOwnership.EndSyncedSessionsAsync(_context, userEmail, ct);
            _logger.LogWarning(
                "Sync server no longer knows {Email} (email changed elsewhere?): signed that user out here ({Rows} row). " +
                "Sign in again with the account's current email.", userEmail, removed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter and so propagates; any other failure only
            // logs, leaving the caller's own error handling unchanged.
            _logger.LogWarning(ex, "Could not sign out {Email} after user_not_found", userEmail);
        }
    }

    // ——— Sync callsites ———

    private void ThrowIfDeviceRevoked(System.Net.HttpStatusCode statusCode, string? responseBody, string? sentToken)
    {
        // The detection also writes the revocation flag, so by the time this throws the local
        // state already records the revocation.
        if (DetectDeviceRevocation(statusCode, responseBody, sentToken))
        {
            var registration = _deviceRegistrationService.GetRegistrationInfo();
            throw new DeviceRevokedException(registration?.DeviceName ?? Environment.MachineName);
        }
    }

    // ——— HTTP operations ———

    private async Task<SyncPushResponse?> SendPushRequestAsync(SyncPushRequest request, string apiToken, CancellationToken cancellationToken)
    {
        // The base URL is used as read here; there is no empty check as in the fetch-by-SyncId
        // call.
        var syncServerUrl = SyncEndpoint.BaseUrl;
        var httpClient = _httpClientFactory.CreateClient("SyncApi");

        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(request, _jsonOptions),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync($"{syncServerUrl}/api/sync/push", jsonContent, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // Only the first 500 characters of the body are logged, to keep log lines bounded for
        // large replies.
        _logger.LogInformation("Push response received: StatusCode={StatusCode}, ContentLength={Length}, First500Chars={Content}",
            response.StatusCode,
            responseContent.Length,
            responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);

        if (response.IsSuccessStatusCode)
        {
            try
            {
                // A body that deserializes to null becomes a failure response, so a success status
                // with an empty JSON value does not yield null.
                var pushResponse = JsonSerializer.Deserialize<SyncPushResponse>(responseContent, _jsonOptions)
                    ?? new SyncPushResponse { Success = false, Error = "Invalid response" };
                _logger.LogInformation("Parsed push response: Success={Success}, Accepted={Accepted}, SuccessfulSyncIds={Count}",
                    pushResponse.Success,
                    pushResponse.Accepted,
                    pushResponse.SuccessfulSyncIds?.Count ?? -1);
                return pushResponse;
            }
            catch (JsonException jsonEx)
            {
                // Unparseable JSON on a success status is reported as an unsuccessful response
                // carrying the parser message, not thrown.
                _logger.LogError(jsonEx, "Failed to parse push response. Content: {Content}",
                    responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);
                return new SyncPushResponse
                {
                    Success = false,
                    Error = "Invalid JSON response: " + jsonEx.Message
                };
            }
        }

        // Failure handling order: revocation throws first; otherwise an unknown user is signed
        // out, then a mismatch, a suspension or a generic error is returned.
        ThrowIfDeviceRevoked(response.StatusCode, responseContent, apiToken);
        await SignOutUnknownSyncUserAsync(response.StatusCode, responseContent, request.UserEmail, cancellationToken);

        if (DeviceOrgMismatch.IsMismatchResponse(response.StatusCode, responseContent))
        {
            return new SyncPushResponse
            {
                Success = false,
                Error = "The sync server refused this device for this organization (device_org_mismatch): this install " +
                        "is registered to a different organization, or its registration has no organization. Ask an " +
                        "administrator to fix the device's organization on the sync server, or re-register this install: " +
                        "close Flex, delete device_registration.json from the data folder (local data is kept) and sign in again."
            };
        }

        // The org's subscription lapsed: report it so the caller can switch to read-only mode.
        if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired
            && responseContent.Contains("org_suspended", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Push refused: organization subscription suspended (read-only)");
            return new SyncPushResponse { Success = false, Error = "org_suspended" };
        }

        _logger.LogError("Push request failed: {StatusCode} - {Content}", response.StatusCode, responseContent);
        return new SyncPushResponse
        {
            Success = false,
            Error = $"Server returned {response.StatusCode}: {(responseContent.Length > 200 ? responseContent.Substring(0, 200) : responseContent)}"
        };
    }

    /// <summary>
    /// Pushes this org's local invoice-ledger entries (source=Device) to the cloud mirror. An entry is
    /// deleted locally ONLY after the server confirms storing it; anything left behind is re-sent next
    /// sync. Each entry carries a flag telling whether its document is still pending upload here.
    /// Failures are logged and retried next sync — sync stays best-effort.
    /// </summary>
    internal async Task SendLedgerEntriesAsync(
        int organizationId, string userEmail, Guid orgSyncId, string apiToken, CancellationToken cancellationToken)
    {
        // Runs only on a SQLite database; with any other provider the method returns without
        // sending anything.
        if (!_context.Database.IsSqlite())
            return;
        try
        {
            while (true)
            {
                // Oldest first, one call per page until a page comes back empty: backlogs drain
                // without waiting for the next sync cycle, and pushing page by page lets a successful
                // page's ids be deleted even if a later page fails (the re-send on the next attempt
                // is safe either way — the server treats a stored id as stored).
                var entries = await _context.InvoiceLedgerEntries.IgnoreQueryFilters().AsNoTracking()
                    .Where(e => e.OrganizationId == organizationId && e.Source == InvoiceLedgerSource.Device)
                    .OrderBy(e => e.Id)
                    .Take(LedgerEntriesPerCall)
                    .ToListAsync(cancellationToken);
                // An empty page ends the loop, which is the normal exit once the backlog is
                // drained.
                if (entries.Count == 0)
                    return;

                // Documents (invoices or customers) referenced by this page that are still pending
                // upload on this device.
                var rows = entries.Select(e => e.InvoiceSyncId ?? e.CustomerSyncId).Distinct().ToList();
                // Both tables are queried as one concatenated query, and the ids are gathered into
                // a set for the per-entry lookup below.
                var pending = (await _context.Invoices.IgnoreQueryFilters()
                        .Where(i => i.IsPendingSync && rows.Contains(i.SyncId)).Select(i => i.SyncId)
                        .Concat(_context.Customers.IgnoreQueryFilters()
                            .Where(c => c.IsPendingSync && rows.Contains(c.SyncId)).Select(c => c.SyncId))
                        .ToListAsync(cancellationToken))
                    .ToHashSet();

                var httpClient = _httpClientFactory.CreateClient("SyncApi");
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

                var payload = JsonSerializer.Serialize(new
                {
                    userEmail,
                    organizationSyncId = orgSyncId,
                    entries = entries.Select(e => new
                    {
                        syncId = e.SyncId,
                        invoiceSyncId = e.InvoiceSyncId,
                        customerSyncId = e.CustomerSyncId,
                        kind = e.Kind.ToString(),
                        paidDelta = e.PaidDelta,
                        creditDelta = e.CreditDelta,
                        customerCreditDelta = e.CustomerCreditDelta,
                        paymentSyncId = e.PaymentSyncId,
                        createdDate = DateTime.SpecifyKind(e.CreatedDate, DateTimeKind.Utc),
                        documentOrphan = !pending.Contains(e.InvoiceSyncId ?? e.CustomerSyncId!.Value),
                    }),
                }, _jsonOptions);

                // Per-page timeout: a stalled request must not hold up the sync. A timed-out page is
                // caught below and simply re-sent next sync.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout token is linked to the caller's, so either one cancels the request
                // and the body read.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));

                using var response = await httpClient.PostAsync(
                    $"{SyncEndpoint.BaseUrl}/api/sync/ledger-entries",
                    new StringContent(payload, Encoding.UTF8, "application/json"),
                    timeout.Token);
                var content = await response.Content.ReadAsStringAsync(timeout.Token);
                if (!response.IsSuccessStatusCode)
                {
                    // Only a real revocation is flagged; any other refusal keeps the page for the next sync.
                    if (!DetectDeviceRevocation(response.StatusCode, content, apiToken))
                        _logger.LogInformation("Ledger entries not sent: server returned {StatusCode}; {Count} kept for the next sync", response.StatusCode, entries.Count);
                    return;
                }

                // Only storage confirmed by the server may drop the local copy.
                var ledgerResponse = System.Text.Json.JsonSerializer.Deserialize<LedgerEntriesResponse>(content, _jsonOptions);
                // A missing or null Stored set counts as nothing confirmed.
                var stored = ledgerResponse?.Stored ?? new HashSet<Guid>();
                // Local primary keys are collected only for entries whose SyncId the server listed
                // as stored.
                var ids = entries.Where(e => stored.Contains(e.SyncId)).Select(e => e.Id).ToList();
                // Returning when nothing is confirmed also prevents the loop from fetching and
                // re-sending the same oldest page indefinitely.
                if (ids.Count == 0)
                    return; // nothing confirmed — next sync retries (stored ids are re-sent: idempotent)

                // ExecuteDeleteAsync issues the delete directly in the database; the page was read
                // without tracking, so no tracked copies are left behind.
                await _context.InvoiceLedgerEntries.IgnoreQueryFilters()
                    .Where(e => ids.Contains(e.Id))
                    .ExecuteDeleteAsync(cancellationToken);

                // Stop when part of this page was not confirmed; otherwise go on with the next page.
                if (ids.Count < entries.Count)
                    return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Timeouts get the same treatment as any other failure (logged, entries retried next
            // sync). Only caller cancellation propagates.
            _logger.LogWarning(ex, "Sending ledger entries failed (non-critical); they are kept for the next sync");
        }
    }

    /// <summary>
    /// Sends the user email and organization SyncId to finalize-push; success and failure are only
    /// logged, and any exception, cancellation included, is caught, so the result never stops the
    /// sync.
    /// </summary>
    private async Task SendFinalizePushAsync(string userEmail, Guid orgSyncId, string apiToken, CancellationToken cancellationToken)
    {
        try
        {
            var syncServerUrl = SyncEndpoint.BaseUrl;
            var httpClient = _httpClientFactory.CreateClient("SyncApi");

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

            var request = new { userEmail, organizationSyncId = orgSyncId };
            var jsonContent = new StringContent(
                JsonSerializer.Serialize(request, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync($"{syncServerUrl}/api/sync/finalize-push", jsonContent, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Finalize-push completed successfully");
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                // A revocation is flagged but not thrown; other non-success statuses are logged
                // with the body.
                if (!DetectDeviceRevocation(response.StatusCode, content, apiToken))
                    _logger.LogWarning("Finalize-push returned {StatusCode}: {Content}", response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Finalize-push failed (non-critical)");
        }
    }

    /// <summary>
    /// Mirrors the push sender with the pull endpoint and result type, except that there is no
    /// subscription-suspended branch.
    /// </summary>
    private async Task<SyncPullResponse?> SendPullRequestAsync(SyncPullRequest request, string apiToken, CancellationToken cancellationToken)
    {
        var syncServerUrl = SyncEndpoint.BaseUrl;
        var httpClient = _httpClientFactory.CreateClient("SyncApi");

        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);

        var jsonContent = new StringContent(
            JsonSerializer.Serialize(request, _jsonOptions),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync($"{syncServerUrl}/api/sync/pull", jsonContent, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            try
            {
                // As with push, a null deserialization result becomes an unsuccessful response
                // instead of null.
                return JsonSerializer.Deserialize<SyncPullResponse>(responseContent, _jsonOptions)
                    ?? new SyncPullResponse { Success = false, Error = "Invalid response" };
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError(jsonEx, "Failed to parse pull response. Content: {Content}",
                    responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);
                return new SyncPullResponse
                {
                    Success = false,
                    Error = "Invalid JSON response: " + jsonEx.Message
                };
            }
        }

        // Same failure order as push: a revocation throws, an unknown user is signed out, then a
        // mismatch or a generic error with at most 200 body characters is returned.
        ThrowIfDeviceRevoked(response.StatusCode, responseContent, apiToken);
        await SignOutUnknownSyncUserAsync(response.StatusCode, responseContent, request.UserEmail, cancellationToken);

        if (DeviceOrgMismatch.IsMismatchResponse(response.StatusCode, responseContent))
        {
            return new SyncPullResponse
            {
                Success = false,
                Error = "The sync server refused this device for this organization (device_org_mismatch): this install " +
                        "is registered to a different organization, or its registration has no organization. Ask an " +
                        "administrator to fix the device's organization on the sync server, or re-register this install: " +
                        "close Flex, delete device_registration.json from the data folder (local data is kept) and sign in again."
            };
        }

        _logger.LogError("Pull request failed: {StatusCode} - {Content}", response.StatusCode, responseContent);
        return new SyncPullResponse
        {
            Success = false,
            Error = $"Server returned {response.StatusCode}: {(responseContent.Length > 200 ? responseContent.Substring(0, 200) : responseContent)}"
        };
    }

    /// <summary>
    /// Marks every entity type in the server's reply as synced, passing each row's SyncId and
    /// server SyncVersion to MarkEntityTypeAsSyncedAsync.
    /// </summary>
    private async Task MarkEntitiesAsSyncedAsync(Dictionary<string, List<SyncEntityData>> entities, CancellationToken cancellationToken)
    {
        // Mark each entity type's rows as synced by SyncId and the version the server returned.
        var now = DateTime.UtcNow;
        // One timestamp, taken before the loop, is shared by every entity type in this call.
        foreach (var (entityType, entityList) in entities)
        {
            // The lead-messages bucket is not marked here.
            if (entityType == "leadMessages") continue;

            // A duplicate SyncId within one type's list makes ToDictionary throw
            // ArgumentException, which ends the marking for the types that follow.
            var stored = entityList.ToDictionary(e => e.SyncId, e => e.SyncVersion);
            await MarkEntityTypeAsSyncedAsync(entityType, stored, now, cancellationToken);
        }
    }
}
