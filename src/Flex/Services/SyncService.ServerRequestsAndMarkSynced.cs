/*
 * Sends push, pull, fetch-entities and finalize-push requests to the sync server, and clears or
 * marks local sync state from the answers. Each request method gets the named "SyncApi" client
 * from the factory, sets a bearer token, and posts JSON serialized with _jsonOptions. HTTP
 * failures become an unsuccessful response object or null. The exception is a revocation response:
 * DetectDeviceRevocation writes a local flag, and push, pull and fetch then throw
 * DeviceRevokedException, while finalize-push only writes the flag. The marking helpers turn the
 * entity lists that were sent into SyncId-to-SyncVersion maps for MarkEntityTypeAsSyncedAsync.
 * ClearPendingSyncBySyncIdAsync reaches a typed query through reflection, using
 * GetTableNameFromEntityType as the shared key-to-table map, and changes only tracked entities
 * without saving them.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Clears IsPendingSync on local entities by SyncId alone, bypassing
    /// ClearPendingSyncAsync's (SyncId, SyncVersion) match. Used when the server
    /// accepted an entity but stored a different SyncVersion than the one we sent.
    /// </summary>
    private async Task<int> ClearPendingSyncBySyncIdAsync(
        string entityType,
        List<Guid> syncIds,
        CancellationToken cancellationToken)
    {
        // An unknown entity key maps to a null table name; together with an empty id list, this
        // returns 0 before any reflection or database query runs.
        var tableName = GetTableNameFromEntityType(entityType);
        if (tableName == null || syncIds.Count == 0) return 0;

        // Find CLR type from DbSet property or entity metadata
        var clrType = typeof(ApplicationDbContext).GetProperties()
                          .FirstOrDefault(p =>
                              string.Equals(p.Name, tableName, StringComparison.OrdinalIgnoreCase) &&
                              p.PropertyType.IsGenericType &&
                              p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                          ?.PropertyType.GetGenericArguments()[0]
                      ?? _context.Model.GetEntityTypes()
                          .FirstOrDefault(et => string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
                          ?.ClrType;

        // The CLR type comes from the first ApplicationDbContext property whose name matches the
        // table ignoring case and whose type is DbSet<T>; failing that, it comes from the model
        // entity type whose table name matches. For example, "items" gives "Items", which gives
        // the T of a DbSet property named Items. Only ISyncable types pass, because the generic
        // method's constraint requires it and MakeGenericMethod would otherwise throw.
        if (clrType == null || !typeof(ISyncable).IsAssignableFrom(clrType))
        {
            // The warning is logged and 0 returned, so callers see "nothing cleared" rather than
            // an exception.
            _logger.LogWarning("Cannot clear pending flag for {EntityType}: no syncable CLR type for table {Table}", entityType, tableName);
            return 0;
        }

        // Reflection binds the private generic method to a type known only at run time; the boxed
        // result is cast to Task<int> and awaited to get the count of cleared flags.
        return await (Task<int>)typeof(SyncService)
            .GetMethod(nameof(ClearPendingSyncGenericAsync),
                       System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(clrType)
            .Invoke(this, new object[] { syncIds, cancellationToken })!;
    }

    /// <summary>
    /// Loads every TEntity whose SyncId is in the list and whose pending flag is still set, then
    /// clears the flag on each tracked instance.
    /// </summary>
    private async Task<int> ClearPendingSyncGenericAsync<TEntity>(
        List<Guid> syncIds,
        CancellationToken cancellationToken) where TEntity : class, ISyncable
    {
        // IgnoreQueryFilters makes rows hidden by global query filters match too, and the
        // IsPendingSync filter leaves already-cleared rows out of the count.
        var entities = await _context.Set<TEntity>()
            .IgnoreQueryFilters()
            .Where(e => syncIds.Contains(e.SyncId) && e.IsPendingSync)
            .ToListAsync(cancellationToken);

        foreach (var entity in entities)
            entity.IsPendingSync = false;

        // The count is of entities changed in memory; the change reaches the database only when
        // the context is saved.
        return entities.Count;
    }

    /// <summary>
    /// Fetches full entity data from server by SyncId, for specific "already existed" entities.
    /// This avoids changeToken issues with full pull responses.
    /// </summary>
    private async Task<Dictionary<string, List<SyncEntityData>>?> FetchEntitiesBySyncIdAsync(
        string tableName,
        IReadOnlyList<Guid> syncIds,
        DeviceRegistrationInfo registration,
        string userEmail,
        Guid orgSyncId,
        CancellationToken cancellationToken)
    {
        // An empty id list returns null without a request. So does a missing base URL, and callers
        // get the same null as for any failure.
        if (syncIds.Count == 0) return null;

        var serverBaseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(serverBaseUrl)) return null;

        try
        {
            // The request names one table, mapped to the requested ids, together with the device,
            // user and organization that identify the caller.
            var request = new SyncFetchRequest
            {
                DeviceId = registration.DeviceId,
                UserEmail = userEmail,
                OrganizationSyncId = orgSyncId,
                Entities = new Dictionary<string, List<Guid>>
                {
                    [tableName] = syncIds.ToList()
                }
            };

            // The bearer token is set on the default headers of the client the factory returns for
            // this call.
            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", registration.ApiToken);

            var content = new StringContent(
                JsonSerializer.Serialize(request, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            using var httpResponse = await httpClient.PostAsync(
                $"{serverBaseUrl}/api/sync/fetch-entities",
                content,
                cancellationToken);

            // The body is read before the status check so the revocation check can inspect it.
            var responseContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

            // A non-success status first gets the revocation check, which throws on revocation;
            // otherwise it is logged with its numeric code and null is returned.
            if (!httpResponse.IsSuccessStatusCode)
            {
                // Lets the caller's catch (below) re-throw a revocation instead of
                // treating it as a generic failure.
                ThrowIfDeviceRevoked(httpResponse.StatusCode, responseContent);

                _logger.LogWarning("Fetch-by-SyncId for {Table} returned HTTP {Status}",
                    tableName, (int)httpResponse.StatusCode);
                return null;
            }

            // A body that deserializes to null, or reports Success false, also gives null; a
            // JsonException falls into the general catch below and gives null as well.
            var response = JsonSerializer.Deserialize<SyncFetchResponse>(responseContent, _jsonOptions);
            if (response == null || !response.Success)
            {
                _logger.LogWarning("Fetch-by-SyncId for {Table} unsuccessful: {Error}",
                    tableName, response?.Error ?? "no response");
                return null;
            }

            // On success the server's table-keyed entity map is returned as deserialized.
            return response.Entities;
        }
        catch (DeviceRevokedException)
        {
            // Propagate instead of being swallowed by the catch-all below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including network errors, is logged as a warning and turned
            // into null, so a failed fetch never stops the caller.
            _logger.LogWarning(ex, "Fetch-by-SyncId for {Table} failed", tableName);
            return null;
        }
    }

    /// <summary>
    /// Inspects an HTTP response from sync API for the revocation
    /// signature and writes the local flag if matched.
    /// </summary>
    private bool DetectDeviceRevocation(System.Net.HttpStatusCode statusCode, string responseBody)
    {
        // Nothing is written and false is returned unless DeviceRevocationFlag recognizes the
        // status and body as a revocation.
        if (!DeviceRevocationFlag.IsRevocationResponse(statusCode, responseBody))
            return false;

        var info = _deviceRegistrationService.GetRegistrationInfo();
        // The device name falls back to the machine name when the registration info or its name is
        // null or empty.
        var deviceName = string.IsNullOrEmpty(info?.DeviceName) ? Environment.MachineName : info!.DeviceName;
        // The flag is written using the registration file path, before the method reports true to
        // its callers.
        DeviceRevocationFlag.Write(_deviceRegistrationService.RegistrationFilePath, deviceName, _logger);
        return true;
    }

    /// <summary>
    /// Throws DeviceRevokedException if the response body indicates revocation.
    /// Per-push/pull calls use this so the caller doesn't see a generic failure
    /// when the cause is actually remote revocation.
    /// </summary>
    private void ThrowIfDeviceRevoked(System.Net.HttpStatusCode statusCode, string responseBody)
    {
        // Detection has already written the local flag by the time this throws; the exception's
        // device name falls back to the machine name when the info or its name is null.
        if (DetectDeviceRevocation(statusCode, responseBody))
            throw new DeviceRevokedException(
                _deviceRegistrationService.GetRegistrationInfo()?.DeviceName ?? Environment.MachineName);
    }

    /// <summary>
    /// Posts a push request and always returns a response object for HTTP answers; transport errors
    /// and cancellation from PostAsync are not caught here and reach the caller.
    /// </summary>
    private async Task<SyncPushResponse> SendPushRequestAsync(
        SyncPushRequest request,
        string apiToken,
        CancellationToken cancellationToken)
    {
        var serverBaseUrl = SyncEndpoint.BaseUrl;

        var httpClient = _httpClientFactory.CreateClient("SyncApi");
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiToken);

        var content = new StringContent(
            JsonSerializer.Serialize(request, _jsonOptions),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync(
            $"{serverBaseUrl}/api/sync/push",
            content,
            cancellationToken);

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        // The log shows at most the first 500 characters of the body; a 2000-character body logs
        // 500.
        _logger.LogInformation("Push response received: StatusCode={StatusCode}, ContentLength={Length}, First500Chars={Content}",
            response.StatusCode,
            responseContent.Length,
            responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);

        // On success, the only failure handled is a JsonException from parsing, which becomes an
        // unsuccessful response carrying the parser message.
        if (response.IsSuccessStatusCode)
        {
            // Try to deserialize with better error reporting
            try
            {
                // A body of literal JSON null deserializes to null and is replaced below by an
                // unsuccessful "Invalid response" object.
                var result = JsonSerializer.Deserialize<SyncPushResponse>(responseContent, _jsonOptions);

                // Ensure we always have a valid response object
                result ??= new SyncPushResponse
                {
                    Success = false,
                    Error = "Invalid response"
                };

                // A count of -1 in this log means SuccessfulSyncIds was null, which tells it apart
                // from an empty list.
                _logger.LogInformation("Parsed push response: Success={Success}, Accepted={Accepted}, SuccessfulSyncIds={Count}",
                    result.Success, result.Accepted, result.SuccessfulSyncIds?.Count ?? -1);

                return result;
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Failed to parse push response. Content: {Content}",
                    responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);
                return new SyncPushResponse
                {
                    Success = false,
                    Error = $"Invalid JSON response: {ex.Message}"
                };
            }
        }
        else
        {
            // Lets the caller see DeviceRevokedException instead of a generic network error.
            ThrowIfDeviceRevoked(response.StatusCode, responseContent);

            // Organization subscription is read-only so the push is refused server-side.
            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired &&
                responseContent.Contains("org_suspended", StringComparison.OrdinalIgnoreCase))
            {
                // A 402 whose body contains "org_suspended", ignoring case, returns exactly that
                // Error string so callers can match it. It is checked after revocation, so a
                // revocation response throws first.
                _logger.LogWarning("Push refused: organization subscription suspended (read-only)");
                return new SyncPushResponse { Success = false, Error = "org_suspended" };
            }
            // Any other failure status is logged with its whole body.
            _logger.LogError("Push request failed: {StatusCode} - {Content}",
                response.StatusCode, responseContent);
            // The error text keeps the status and at most 200 body characters; a 1000-character
            // body is cut to its first 200.
            return new SyncPushResponse
            {
                Success = false,
                Error = $"Server returned {response.StatusCode}: {(responseContent.Length > 200 ? responseContent.Substring(0, 200) : responseContent)}"
            };
        }
    }

    /// <summary>
    /// Sends a finalize-push request to server after all entities are pushed.
    /// Errors are logged but don't affect sync success.
    /// </summary>
    private async Task SendFinalizePushAsync(
        string userEmail,
        Guid orgSyncId,
        string apiToken,
        CancellationToken cancellationToken)
    {
        // Everything runs inside the try, so network errors, cancellation and bad responses are
        // all only logged and the method never throws.
        try
        {
            var serverBaseUrl = SyncEndpoint.BaseUrl;

            var httpClient = _httpClientFactory.CreateClient("SyncApi");
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiToken);

            // The payload is an anonymous object carrying just the user email and organization
            // SyncId; unlike fetch, it sends no device id.
            var payload = new { userEmail, organizationSyncId = orgSyncId };
            var content = new StringContent(
                JsonSerializer.Serialize(payload, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync(
                $"{serverBaseUrl}/api/sync/finalize-push",
                content,
                cancellationToken);

            // Only the status code is checked on success; the response body is not read.
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Finalize-push completed successfully");
            }
            else
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // On a revocation response the flag is written but nothing is thrown or logged
                // here; other failure statuses log a warning with the body.
                if (!DetectDeviceRevocation(response.StatusCode, body))
                {
                    _logger.LogWarning("Finalize-push returned {StatusCode}: {Content}",
                        response.StatusCode, body);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Finalize-push failed (non-critical)");
        }
    }

    /// <summary>
    /// Posts a pull request and handles the response like push, but without the
    /// suspended-organization case and without logging a body on success.
    /// </summary>
    private async Task<SyncPullResponse> SendPullRequestAsync(
        SyncPullRequest request,
        string apiToken,
        CancellationToken cancellationToken)
    {
        var serverBaseUrl = SyncEndpoint.BaseUrl;

        var httpClient = _httpClientFactory.CreateClient("SyncApi");
        httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiToken);

        var content = new StringContent(
            JsonSerializer.Serialize(request, _jsonOptions),
            Encoding.UTF8,
            "application/json");

        var response = await httpClient.PostAsync(
            $"{serverBaseUrl}/api/sync/pull",
            content,
            cancellationToken);

        // The body is read before the status check so that both the parse and the revocation check
        // can use it.
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // Try to deserialize with better error reporting
            try
            {
                // A body of literal JSON null becomes an unsuccessful "Invalid response" object
                // rather than a null return.
                var result = JsonSerializer.Deserialize<SyncPullResponse>(responseContent, _jsonOptions);

                // Ensure we always have a valid response object
                result ??= new SyncPullResponse
                {
                    Success = false,
                    Error = "Invalid response"
                };

                return result;
            }
            catch (JsonException ex)
            {
                // A parse failure is logged with at most 500 body characters and returned as an
                // unsuccessful response carrying the parser message.
                _logger.LogError(ex, "Failed to parse pull response. Content: {Content}",
                    responseContent.Length > 500 ? responseContent.Substring(0, 500) : responseContent);
                return new SyncPullResponse
                {
                    Success = false,
                    Error = $"Invalid JSON response: {ex.Message}"
                };
            }
        }
        else
        {
            ThrowIfDeviceRevoked(response.StatusCode, responseContent); // Lets the caller's catch see revocation, not a generic failure.
            _logger.LogError("Pull request failed: {StatusCode} - {Content}",
                response.StatusCode, responseContent);
            // As with push, the error text keeps the status and at most the first 200 body
            // characters.
            return new SyncPullResponse
            {
                Success = false,
                Error = $"Server returned {response.StatusCode}: {(responseContent.Length > 200 ? responseContent.Substring(0, 200) : responseContent)}"
            };
        }
    }

    /// <summary>
    /// Marks every entity that was sent as synced, table by table, using one SyncId-to-SyncVersion
    /// map per entity type.
    /// </summary>
    private async Task MarkEntitiesAsSyncedAsync(
        Dictionary<string, List<SyncEntityData>> entities,
        CancellationToken cancellationToken)
    {
        // One timestamp is taken for the whole call so every entity type is marked with the same
        // time.
        var now = DateTime.UtcNow;

        foreach (var (entityType, entityList) in entities)
        {
            // Track SyncId -> SyncVersion mapping for precise matching
            var syncIdToVersion = entityList.ToDictionary(e => e.SyncId, e => e.SyncVersion);
            // ToDictionary throws ArgumentException if a list holds the same SyncId twice, and the
            // types after it are then not marked.
            await MarkEntityTypeAsSyncedAsync(entityType, syncIdToVersion, now, cancellationToken);
        }
    }

    /// <summary>
    /// Marks entities as synced ONLY for successful IDs (used when server returns 200 with partial results).
    /// </summary>
    private async Task MarkEntitiesAsSyncedByIdsAsync(
        List<Guid> successfulIds,
        Dictionary<string, List<SyncEntityData>> allEntities,
        CancellationToken cancellationToken)
    {
        // As in the full variant, one timestamp covers all entity types in this call.
        var now = DateTime.UtcNow;
        // The set removes duplicate ids and gives constant-time membership checks while filtering
        // each list.
        var successfulSet = new HashSet<Guid>(successfulIds);

        _logger.LogInformation("MarkEntitiesAsSyncedByIdsAsync: received {SuccessCount} successful IDs, processing {EntityTypeCount} entity types",
            successfulIds.Count, allEntities.Count);

        foreach (var (entityType, entityList) in allEntities)
        {
            // Only mark entities whose SyncId is in the successful set
            var syncIdToVersion = entityList
                .Where(e => successfulSet.Contains(e.SyncId))
                .ToDictionary(e => e.SyncId, e => e.SyncVersion);

            // For example, with entities A, B and C sent and A and C reported successful, the map
            // holds A and C with their sent SyncVersions.
            _logger.LogDebug("Entity type {EntityType}: {TotalCount} entities, {MatchCount} matched successful IDs",
                entityType, entityList.Count, syncIdToVersion.Count);

            // Types with no successful match are skipped, so MarkEntityTypeAsSyncedAsync is never
            // called with an empty map.
            if (syncIdToVersion.Any())
            {
                await MarkEntityTypeAsSyncedAsync(entityType, syncIdToVersion, now, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Updates local entities with resolved FK SyncIds (GUIDs) from the server response.
    /// </summary>
    private async Task UpdateLocalEntitiesWithResolvedFkSyncIdsAsync(
        Dictionary<Guid, Dictionary<string, object>> resolvedFkSyncIds,
        Dictionary<string, List<SyncEntityData>> allEntities,
        CancellationToken cancellationToken)
    {
        // Applies foreign-key SyncIds resolved by the server to the local child entities, grouped
        // by table.
        _logger.LogInformation("Updating local entities with {Count} resolved FK SyncIds from server", resolvedFkSyncIds.Count);

        // Build a reverse lookup: SyncId -> entity type
        var syncIdToEntityType = new Dictionary<Guid, string>();
        // The reverse lookup covers only the entities that were sent; if one SyncId appears under
        // two types, the later one overwrites it.
        foreach (var (entityType, entityList) in allEntities)
        {
            foreach (var entity in entityList)
            {
                syncIdToEntityType[entity.SyncId] = entityType;
            }
        }

        // Group updates by entity type (table)
        var updatesByTable = new Dictionary<string, List<(Guid syncId, Dictionary<string, object> fkSyncIds)>>();

        // A resolved SyncId that was not among the sent entities, or whose type has no table
        // mapping, is logged and skipped.
        foreach (var (childSyncId, fkSyncIds) in resolvedFkSyncIds)
        {
            if (!syncIdToEntityType.TryGetValue(childSyncId, out var entityType))
            {
                _logger.LogWarning("Could not find entity type for SyncId {SyncId}", childSyncId);
                continue;
            }

            // Map entity type to table name
            var tableName = GetTableNameFromEntityType(entityType);
            if (string.IsNullOrEmpty(tableName))
            {
                _logger.LogWarning("Could not determine table name for entity type {EntityType}", entityType);
                continue;
            }

            // The grouping runs updates table by table, but within each table every entity is
            // still updated with its own call.
            if (!updatesByTable.ContainsKey(tableName))
                updatesByTable[tableName] = new List<(Guid, Dictionary<string, object>)>();

            updatesByTable[tableName].Add((childSyncId, fkSyncIds));
        }

        // Execute updates table by table
        foreach (var (tableName, updates) in updatesByTable)
        {
            // Each update has its own try, so one failing entity is logged and the rest continue;
            // updates already applied are not undone.
            foreach (var (syncId, fkSyncIds) in updates)
            {
                try
                {
                    await UpdateEntityFkSyncIdsAsync(tableName, syncId, fkSyncIds, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating FK SyncIds for {Table}/{SyncId}", tableName, syncId);
                }
            }
        }
    }

    /// <summary>
    /// Maps entity type keys (e.g. "items", "jobs") to their table name (e.g. "Items", "Jobs").
    /// </summary>
    private static string? GetTableNameFromEntityType(string entityType)
    {
        // Exact, case-sensitive match from camelCase sync keys to table names, so "Items" with a
        // capital letter, or any unlisted key, gives null, which callers treat as skip or zero.
        return entityType switch
        {
            // Core Items & Templates
            "items" => "Items",

            // Jobs & Fulfillment
            "jobs" => "Jobs",
            "invoices" => "Invoices",
            "customers" => "Customers",
            "customerAddresses" => "CustomerAddresses",
            "salesOrders" => "SalesOrders",
            "salesOrderItems" => "SalesOrderItems",
            "salesOrderTransfers" => "SalesOrderTransfers",
            "salesOrderShipments" => "SalesOrderShipments",
            "salesOrderSourceLocations" => "SalesOrderSourceLocations",
            "bundles" => "Bundles",
            "bundleTemplates" => "BundleTemplates",
            "bundleTemplateItems" => "BundleTemplateItems",

            // Locations
            "locations" => "Locations",
            "locationTypes" => "LocationTypes",
            "locationTransferLogs" => "LocationTransferLogs",
            "locationTransferItems" => "LocationTransferItems",

            // Categories
            "itemCategories" => "ItemCategories",
            "itemCategoryAssignments" => "ItemCategoryAssignments",
            "itemTemplateCategoryAssignments" => "ItemTemplateCategoryAssignments",

            // Item Templates
            "itemTemplates" => "ItemTemplates",
            "itemTemplateProperties" => "ItemTemplateProperties",
            "itemTemplatePriceTiers" => "ItemTemplatePriceTiers",
            "priceTierGroups" => "PriceTierGroups",
            "priceTierGroupMembers" => "PriceTierGroupMembers",
            "priceTierGroupCalculations" => "PriceTierGroupCalculations",
            "itemTemplateModifierGroups" => "ItemTemplateModifierGroups",
            "itemTemplateModifierOptions" => "ItemTemplateModifierOptions",
            "jobItemModifierSelections" => "JobItemModifierSelections",
            "itemTemplateBarcodes" => "ItemTemplateBarcodes",
            "itemTemplateSimilarities" => "ItemTemplateSimilarities",
            "itemProperties" => "ItemProperties",
            "itemBarcodes" => "ItemBarcodes",
            "itemStockThresholds" => "ItemStockThresholds",
            "stockAlerts" => "StockAlerts",

            // Invoices & Payments
            "payments" => "Payments",

            // PO (Purchasing)
            "purchaseOrders" => "PurchaseOrders",
            "purchaseOrderItems" => "PurchaseOrderItems",
            "purchaseOrderShipments" => "PurchaseOrderShipments",
            "receivedItems" => "ReceivedItems",
            "receivingSessions" => "ReceivingSessions",

            // Estimates
            "jobEstimateOptions" => "JobEstimateOptions",
            "jobEstimateOptionMaterials" => "JobEstimateOptionMaterials",
            "jobEstimateOptionLabors" => "JobEstimateOptionLabors",
            "jobEstimateOptionCharges" => "JobEstimateOptionCharges",
            "jobEstimatePreInspections" => "JobEstimatePreInspections",
            "jobEstimatePreInspectionItems" => "JobEstimatePreInspectionItems",
            "jobItems" => "JobItems",
            "jobUpdates" => "JobUpdates",
            "salesOrderUpdates" => "SalesOrderUpdates",
            "jobStatusDefinitions" => "JobStatusDefinitions",
            "scheduleGroups" => "ScheduleGroups",
            "scheduleGroupMembers" => "ScheduleGroupMembers",
            "jobAssignments" => "JobAssignments",
            "organizationModules" => "OrganizationModules",
            "outboundTextMessages" => "OutboundTextMessages",

            // API & Webhooks
            "apiKeys" => "ApiKeys",
            "webhookSubscriptions" => "WebhookSubscriptions",

            // Task Templates
            "taskTemplates" => "TaskTemplates",
            "taskTemplateItems" => "TaskTemplateItems",
            "taskTemplateLaborRates" => "TaskTemplateLaborRates",

            // Notifications and Invoice child entities
            "notifications" => "Notifications",
            "notificationDismissals" => "NotificationDismissals",
            "invoiceLineItems" => "InvoiceLineItems",
            "invoicePayments" => "InvoicePayments",
            "invoiceNotes" => "InvoiceNotes",

            // Property System (Calculations)
            "categoryProperties" => "CategoryProperties",
            "propertyCalculations" => "PropertyCalculations",
            "calculationPropertyReferences" => "CalculationPropertyReferences",
            "calculationDependencies" => "CalculationDependencies",

            // Location Workflow
            "transferApprovals" => "TransferApprovals",
            "transferWaypoints" => "TransferWaypoints",
            "transferTemplates" => "TransferTemplates",
            "transferTemplateWaypoints" => "TransferTemplateWaypoints",

            // Audit
            "actionHistory" => "ActionHistory",

            // Kits
            "kits" => "Kits",
            "kitItems" => "KitItems",

            // Labor Rates & Custom Charges
            "laborRates" => "LaborRates",
            "laborItems" => "LaborItems",
            "customCharges" => "CustomCharges",

            // Vendors
            "vendors" => "Vendors",

            // Import
            "importJobs" => "ImportJobs",
            "importTemplates" => "ImportTemplates",

            // Custom Roles
            "customRoles" => "CustomRoles",

            // Organization-level entities (settings, categories, variables, synonyms)
            "organizations" => "Organizations",
            "organizationSettings" => "OrganizationSettings",
            "organizationJobTypes" => "OrganizationJobTypes",
            "globalVariables" => "GlobalVariables",
            "headerSynonyms" => "HeaderSynonyms",
            "presetProperties" => "PresetProperties",
            "referenceTables" => "ReferenceTables",
            "templateBuilders" => "TemplateBuilders",
            "templateBuilderProperties" => "TemplateBuilderProperties",
            "templateBuilderPropertyOptions" => "TemplateBuilderPropertyOptions",
            "templateBuilderPropertyOptionCategories" => "TemplateBuilderPropertyOptionCategories",
            "templateBuilderGlobalCategories" => "TemplateBuilderGlobalCategories",

            // Estimate Pre-Inspection Templates
            "estimatePreInspectionTemplates" => "EstimatePreInspectionTemplates",
            "estimatePreInspectionTemplateSections" => "EstimatePreInspectionTemplateSections",
            "estimatePreInspectionTemplateItems" => "EstimatePreInspectionTemplateItems",

            // Sync Infrastructure
            "itemChangeLogs" => "ItemChangeLogs",
            "syncDeletionLogs" => "SyncDeletionLogs",

            // Unknown entity type - return null to skip
            _ => null,
        };
    }
}
