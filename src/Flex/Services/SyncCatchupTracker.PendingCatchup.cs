using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Tracks whether this device still needs a schema-catch-up pull after an app update.
    /// <see cref="MarkPending"/> flags the affected entity types; each organization then asks
    /// <see cref="GetPendingForOrganization"/> for the types to force-pull and reports back through
    /// <see cref="MarkOrganizationComplete"/> once it has caught up.
    ///
    /// Pending entity types live in a persisted file (<c>sync_catchup_pending.json</c>)
    /// so the state survives across pull calls and restarts.
    /// </summary>
    public class SyncCatchupTracker : ISyncCatchupTracker
    {
        private const string FileName = "sync_catchup_pending.json";

        /// <summary>
        /// Entity types that can't be derived from migration metadata (because their table
        /// reshaping came through raw SQL) but must still be caught up after specific
        /// migrations. Keep entries paired with a comment naming the migration.
        /// </summary>
        public static readonly string[] ManualCatchupEntityTypes = [];

        private readonly string _filePath;
        private readonly ILogger<SyncCatchupTracker> _logger;
        private readonly object _fileLock = new();

        public SyncCatchupTracker(IHostEnvironment env, ILogger<SyncCatchupTracker> logger)
        {
            _filePath = Path.Combine(env.ContentRootPath, FileName);
            _logger = logger;
        }

        /// <summary>
        /// Maps pending migration IDs to the sync entity types their <see cref="MigrationOperation"/>s touch.
        /// Duplicates in <paramref name="pendingMigrationIds"/> are ignored (Distinct semantics).
        /// Operations that can't be classified (raw SQL) won't map to a tracked entity type — pair those
        /// migrations with entries in the manual list above so schema-reshaping raw SQL is still caught up.
        /// </summary>
        public static List<string> DeriveEntityTypesFromMigrations(IEnumerable<string> pendingMigrationIds, ILogger? logger = null)
        {
            var trackedTypes = new HashSet<string>(SyncService.AllEntityTypeNames, StringComparer.OrdinalIgnoreCase);
            var derived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var pendingIds = new HashSet<string>(pendingMigrationIds, StringComparer.OrdinalIgnoreCase);
                // An empty input returns early, before the assembly is scanned by reflection.
                if (!pendingIds.Any())
                    return new List<string>();

                var migrationTypes = typeof(SyncCatchupTracker).Assembly.GetTypes()
                    .Where(t => !t.IsAbstract && typeof(Migration).IsAssignableFrom(t))
                    .Select(t => (Type: t, Attr: t.GetCustomAttribute<MigrationAttribute>()));

                // Migration classes without a MigrationAttribute are skipped, and IDs are compared
                // case-insensitively.
                foreach (var (type, attr) in migrationTypes.Where(x => x.Attr != null && pendingIds.Contains(x.Attr!.Id)).ToList())
                {
                    // This needs a public parameterless constructor. UpOperations only builds the
                    // operation list; nothing runs against a database.
                    var migration = (Migration)Activator.CreateInstance(type)!;
                    foreach (var op in migration.UpOperations)
                    {
                        if (op is SqlOperation)
                        {
                            logger?.LogWarning(
                                "Migration {Migration} contains raw SQL that cannot be inspected for sync catch-up. " +
                                "If it reshapes a synced table, add the entity type to SyncCatchupTracker.ManualCatchupEntityTypes.",
                                attr!.Id);
                            continue;
                        }

                        string? tableName = op switch
                        {
                            AddColumnOperation a => a.Table,
                            AlterColumnOperation a => a.Table,
                            RenameColumnOperation r => r.Table,
                            CreateTableOperation t => t.Name,
                            RenameTableOperation t => t.NewName ?? t.Name,
                            _ => null
                        };

                        if (tableName == null) continue;

                        // The SyncService entity-type key is the table name in camelCase.
                        var lowerCamel = char.ToLowerInvariant(tableName[0]) + tableName[1..];
                        if (trackedTypes.Contains(lowerCamel))
                            derived.Add(lowerCamel);
                        else
                            logger?.LogDebug(
                                "Migration {Migration} touches table {Table}, which is not synced — no catch-up needed.",
                                attr!.Id, tableName);
                    }
                }
            }
            catch (Exception ex)
            {
                // If derivation explodes, fall back to a full catch-up of all synced types.
                logger?.LogError(ex, "Failed to derive catch-up entity types from pending migrations — falling back to a full catch-up of all synced types.");
                // Any failure, such as a type load or a migration constructor throwing, returns
                // every synced type. This over-pulls rather than skipping a reshaped table.
                return SyncService.AllEntityTypeNames.ToList();
            }

            return derived.ToList();
        }

        public void MarkPending(string versionMarker, IEnumerable<string> entityTypes)
        {
            // Map each input to its canonical SyncService entity-type key so casing differences
            // between callers can't break the pull; anything unknown is logged and skipped.
            var canonical = new List<string>();
            foreach (var raw in entityTypes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The stored name takes SyncService's casing, not the caller's. For example,
                // "Orders" is stored as "orders".
                var match = SyncService.AllEntityTypeNames.FirstOrDefault(k =>
                    string.Equals(k, raw, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    canonical.Add(match);
                else
                    _logger.LogWarning(
                        "Ignoring unknown catch-up entity type '{Type}' — not a SyncService pull key. Use the exact camelCase key from SyncService.AllEntityTypeNames.",
                        raw);
            }
            // When no input is recognised, the file is left untouched: the marker does not advance
            // and completed orgs are not reset.
            if (!canonical.Any()) return;

            lock (_fileLock)
            {
                var state = Load();
                // Union with existing pending types so successive catch-up windows accumulate
                // rather than overwrite. The version marker advances to the new marker on each
                // call (latest catch-up wins).
                var merged = state.PendingEntityTypes
                    .Concat(canonical)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                state.MarkedAtVersion = versionMarker;
                state.PendingEntityTypes = merged;
                // Every mark clears the completed-org list. Orgs that finished an earlier window
                // therefore pull the whole merged set again. For example, org 1 completed
                // "orders", then "items" is marked: org 1 now gets both "orders" and "items".
                state.CompletedOrganizationIds = new List<int>();

                Save(state);
                _logger.LogInformation("Schema catch-up marked pending for {Marker}: {Types}", versionMarker,
                    string.Join(", ", merged));
            }
        }

        /// <summary>
        /// Returns the entity types the caller should force-pull for the given org right now,
        /// or an empty list when no catch-up is pending or this org has already completed it.
        /// </summary>
        public List<string> GetPendingForOrganization(int organizationId)
        {
            lock (_fileLock)
            {
                var state = Load();
                if (!state.PendingEntityTypes.Any())
                    return new List<string>();
                if (state.CompletedOrganizationIds.Contains(organizationId))
                    return new List<string>();
                return state.PendingEntityTypes.ToList();
            }
        }

        /// <summary>
        /// Records that this org has been caught up.
        /// </summary>
        public void MarkOrganizationComplete(int organizationId)
        {
            lock (_fileLock)
            {
                var state = Load();
                if (!state.CompletedOrganizationIds.Contains(organizationId))
                {
                    state.CompletedOrganizationIds.Add(organizationId);
                    // Repeat calls do not rewrite the file but still log.
                    Save(state);
                }
                _logger.LogInformation("Schema catch-up completed for org {OrgId} (version {Version})",
                    organizationId, state.MarkedAtVersion);
            }
        }

        private CatchupState Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // A file containing JSON null also gives an empty state. An unreadable file is
                    // treated as "nothing pending" and is overwritten by the next Save.
                    return JsonSerializer.Deserialize<CatchupState>(json) ?? new CatchupState();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read {File} — starting with empty catch-up state", FileName);
            }
            return new CatchupState();
        }

        private void Save(CatchupState state)
        {
            try
            {
                // A failed write is only logged. The next Load reads the old file, so that change
                // is lost.
                File.WriteAllText(_filePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not write {File}", FileName);
            }
        }

        private class CatchupState
        {
            public string? MarkedAtVersion { get; set; }
            /// <summary>
            /// Initialisers keep these lists non-null when the file omits the property.
            /// </summary>
            public List<string> PendingEntityTypes { get; set; } = new();
            public List<int> CompletedOrganizationIds { get; set; } = new();
        }
    }
}
