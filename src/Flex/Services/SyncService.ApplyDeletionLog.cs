using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Flex.Services;

public partial class SyncService : ISyncService
{
    /// <summary>
    /// Returns false only when required fields are missing, the id is not a Guid, or the table is
    /// not allowlisted; otherwise true, even when no row matched.
    /// </summary>
    public async Task<bool> ApplySyncDeletionLogAsync(SyncEntityData entityData, CancellationToken cancellationToken = default)
    {
        var data = entityData.Data;

        var tableName = data.TryGetValue("tableName", out var tableNameValue) ? tableNameValue?.ToString() : null;
        var deletedEntitySyncIdString = data.TryGetValue("deletedEntitySyncId", out var deletedIdValue) ? deletedIdValue?.ToString() : null;

        // Guid.TryParse guarantees the value bound as @p0 below is a well-formed Guid.
        if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(deletedEntitySyncIdString) || !Guid.TryParse(deletedEntitySyncIdString, out var deletedEntitySyncId))
        {
            _logger.LogWarning("SyncDeletionLog entry missing required fields: TableName={Table}, SyncId={SyncId}",
                tableName, deletedEntitySyncIdString);
            return false;
        }

        // Hard allowlist – no user-controlled string ever touches the DELETE
        // statement's table position. An unknown table is a hard failure so the
        // caller does not treat the deletion as applied.
        if (!AllowedDeletionTargetTables.Contains(tableName))
        {
            _logger.LogWarning("SyncDeletionLog rejected: '{Table}' is not an allowed junction table", tableName);
            return false;
        }

        // Looked up by the log entry's own SyncId, so replaying the same entry never adds a second
        // deletion record; the DELETEs still run and simply match 0 rows.
        var existingLog = await _context.SyncDeletionLogs
            .FirstOrDefaultAsync(e => e.SyncId == entityData.SyncId, cancellationToken);

        if (existingLog == null)
        {
            var deletionLog = new SyncDeletionLog
            {
                TableName = tableName,
                DeletedEntitySyncId = deletedEntitySyncId,
                DeletedAt = data.TryGetValue("deletedAt", out var deletedAtValue) && deletedAtValue != null
                    ? DateTime.Parse(deletedAtValue.ToString()!)
                    : DateTime.UtcNow,
                SyncId = entityData.SyncId,
                SyncVersion = entityData.SyncVersion,
                LastSyncedUtc = DateTime.UtcNow,
                IsPendingSync = false
            };
            // Only added to the change tracker; nothing in this method saves it.
            _context.SyncDeletionLogs.Add(deletionLog);
        }

        // A deleted draft invoice raises the `invoice.deleted` webhook. The read
        // ignores query filters because the row may not be visible through the
        // tenant query filter.
        if (_webhookEmitter != null && string.Equals(tableName, "Invoices", StringComparison.OrdinalIgnoreCase))
        {
            // Must run before the DELETE below, since the row cannot be read once it is gone.
            var pgDeletedInvoice = await _context.Invoices
                .IgnoreQueryFilters()
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.SyncId == deletedEntitySyncId, cancellationToken);
            if (pgDeletedInvoice != null && pgDeletedInvoice.Status == InvoiceStatus.Draft)
            {
                var payload = BuildSyncInvoiceWebhookData(pgDeletedInvoice);
                RecordWebhookEmit(pgDeletedInvoice.OrganizationId, "invoice.deleted", () => payload);
            }
        }

        // Apply main-table DELETE + junction-table DELETEs within a try/finally
        // so that the flag is guaranteed to be cleared even on an exception.
        _context.SuppressDeletionLogging = true;
        try
        {
            // ── Step 1: remove junction-table children ────────────────────
            // Delete every dependent that owns a NOT NULL FK to the parent row
            // BEFORE the parent DELETE. Each is a no-op (0 rows) when the parent
            // was never synced, so an unconditional sweep is safe.
            foreach (var dependentDeleteSql in SyncDeletionDependents.For(tableName, "\"SyncId\" = @p0"))
            {
                // The Guid is passed as parameter @p0, so only table names from the dependents
                // list appear in the SQL text.
                await _context.Database.ExecuteSqlRawAsync(
                    dependentDeleteSql,
                    [deletedEntitySyncId],
                    cancellationToken);
            }

            // ── Step 2: DELETE from main table ────────────────────────────
            // JobUpdates: skip if the row is already tombstoned (IsDeleted = true).
            var deleteSql = $"DELETE FROM \"{tableName}\" WHERE \"SyncId\" = @p0";
            if (string.Equals(tableName, "JobUpdates", StringComparison.OrdinalIgnoreCase))
            {
                deleteSql += JobUpdateTombstoneGuard;
            }

            var deleted = await _context.Database.ExecuteSqlRawAsync(
                deleteSql,
                [deletedEntitySyncId],
                cancellationToken);

            // Zero rows is not an error: the row may already be deleted or never have reached the
            // server.
            if (deleted > 0)
            {
                _logger.LogInformation(
                    "SyncDeletionLog: deleted {Table} row with SyncId {SyncId}",
                    tableName, deletedEntitySyncId);
            }

        }
        finally
        {
            _context.SuppressDeletionLogging = false;
        }

        // True means the entry was processed, not that a row was removed.
        return true;
    }
}
