/*
 * Collects one organization's entity data from the old database into a dictionary keyed by string,
 * filled by two passes that share one result and one set of processed IDs. It loads all
 * configurations and stops early with an empty result if there are no collections. Otherwise it
 * configures SQLite and the DbContext, applies filter activation in a short-lived scope, then runs
 * the form pass and then the list pass. The two passes' batch trackers are combined afterwards to
 * log skipped-record gaps, per-table counts and a completion summary. Errors are logged rather
 * than rethrown, so the caller always receives the dictionary.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Flex.Models;
using Flex.Models.Enums;
using Flex.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    public async Task<Dictionary<string, List<SyncEntityData>>> GetEntityDataFromOldDatabaseAsync(
        int organizationId,
        int maxEntities = 1000,
        CancellationToken cancellationToken = default)
    {
        // Both passes fill this dictionary in place, so after an exception any entries added
        // before it are still returned.
        var result = new Dictionary<string, List<SyncEntityData>>();

        try
        {
            var (formConfigs, listConfigs, orphanedListConfigs, allCollections) =
                await _configurationService.GetAllConfigurationsAsync(organizationId);

            // Returns before SQLite or the DbContext is configured.
            if (allCollections.Count == 0)
            {
                LogSkipped("No collections found, skipping sync");
                return result;
            }

            ConfigureSqliteFromEnvironment(organizationId, allCollections.Count);
            ConfigureDbContext();

            // Every ID that has a form config counts as processed, so records with
            // such an ID are skipped as duplicates even if the form config is inactive.
            var processedIds = formConfigs.Select(c => c.Id).ToHashSet();

            // The scope is disposed as soon as filter activation finishes.
            using (var scope = _serviceScopeFactory.CreateScope())
            {
                await ApplyFilterActivationAsync(scope, processedIds, listConfigs);
            }

            int formCount = formConfigs.Count;
            int listConfigCount = listConfigs.Count;

            var (totalPendingCount, batchTracker) = await ProcessFormCollectionsAsync(
                organizationId, maxEntities, formConfigs, processedIds, result, cancellationToken);

            // Runs after the form pass and receives the same processedIds and result.
            var (totalNewCount, newBatchTracker) = await ProcessListCollectionsAsync(
                organizationId, maxEntities, allCollections, orphanedListConfigs,
                listConfigs, processedIds, result, cancellationToken);

            if (totalNewCount > 0)
                LogSyncDuplicateCount(totalNewCount, maxEntities);

            int recordsProcessed = (int)(batchTracker.ProcessedDiagnostics.Count + newBatchTracker.ProcessedDiagnostics.Count);
            int activeTableCount = batchTracker.ActiveTables.Count + newBatchTracker.ActiveTables.Count;

            var totalPotential = batchTracker.TotalPotential + newBatchTracker.TotalPotential;
            // Example: totalPotential 120 and recordsProcessed 100 give a gap of 20, split by each
            // pass's validation skips and deferred XML counts.
            if (totalPotential > recordsProcessed)
            {
                var gapCount = totalPotential - recordsProcessed;
                LogSyncRecordsSkipped(gapCount);
                RecordGapBreakdown(gapCount,
                    batchTracker.ValidationSkipCount,
                    batchTracker.XmlDeferredCount,
                    newBatchTracker.ValidationSkipCount,
                    newBatchTracker.XmlDeferredCount,
                    totalPotential);
            }

            if (activeTableCount > 0)
                LogSyncTableEntityCounts(batchTracker.TableEntityCounts, newBatchTracker.TableEntityCounts);
            LogSyncComplete(formCount, listConfigCount, activeTableCount, recordsProcessed);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("old database set but couldn't find any forms"))
        {
            LogSkipped("No collections configured, skipping sync: {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            // Not rethrown; the exception handler receives the organization ID and maxEntities as
            // context.
            LogSyncFailed(ex);
            _exceptionHandler.HandleException(ex, eventProperties: new { OrgId = organizationId, MaxEntities = maxEntities });
        }

        return result;
    }
}
