using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Tracks "catch-up needed" state for schema migrations. Persisted
    /// to sync_catchup_pending.json in ContentRootPath — NOT in the local database —
    /// because full-sync clears org data: state tracked in the database would be wiped,
    /// leaving backfilled records permanently missing on the server.
    /// </summary>
    public class SyncCatchupTracker : ISyncCatchupTracker
    {
        /// <summary>
        /// This is the on-disk shape of the file. System.Text.Json writes the property names
        /// exactly as declared here.
        /// </summary>
        private class CatchupState
        {
            public string MarkedAtVersion { get; set; }
            public List<string> PendingEntityTypes { get; set; } = new List<string>();
            /// <summary>
            /// These are the organisations that have finished the current pending set. Every
            /// successful MarkPending empties it.
            /// </summary>
            public List<int> CompletedOrganizationIds { get; set; } = new List<int>();
        }

        private const string FileName = "sync_catchup_pending.json";
        private readonly string _filePath;
        private readonly ILogger<SyncCatchupTracker> _logger;
        /// <summary>
        /// The lock makes each load-modify-save step atomic within this instance only. The file is
        /// the only state kept, and nothing is cached between calls.
        /// </summary>
        private readonly object _fileLock = new object();

        /// <summary>
        /// Escape hatch for raw-SQL migrations. If a forward-pending
        /// migration contains raw <c>migrationBuilder.Sql(...)</c> statements we can't
        /// inspect which tables it touches, so it's left off the catch-up list rather
        /// than guessed at. If it reshapes a *synced* table, add the entity type(s) here.
        /// </summary>
        public static readonly string[] ManualCatchupEntityTypes = Array.Empty<string>();

        public SyncCatchupTracker(IHostEnvironment env, ILogger<SyncCatchupTracker> logger)
        {
            _filePath = Path.Combine(env.ContentRootPath, FileName);
            _logger = logger;
        }

        /// <summary>
        /// DERIVES which catch-up entity types a migration set requires, by introspecting the
        /// migration code itself.
        ///
        /// Every migration is a C# class carrying its own <c>AddColumn&lt;T&gt;</c> /
        /// <c>AlterColumn&lt;T&gt;</c> / <c>Rename*</c> / <c>CreateTable</c> operations; the table
        /// name, camelCased, is the SyncService pull key. Tables that are not synced need no catch-up.
        /// If introspection fails, all synced types are returned.
        /// </summary>
        public static List<string> DeriveEntityTypesFromMigrations(
            IEnumerable<string> pendingMigrationIds, ILogger logger = null)
        {
            var syncedTypes = new HashSet<string>(SyncService.AllEntityTypeNames, StringComparer.OrdinalIgnoreCase);
            var derived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var pendingIds = new HashSet<string>(pendingMigrationIds, StringComparer.OrdinalIgnoreCase);
                // With no pending IDs, an empty list is returned before any reflection scan runs.
                if (!pendingIds.Any()) return new List<string>();

                // Only fetch + construct the migrations that are actually forward-pending.
                var migrationTypes = typeof(SyncCatchupTracker).Assembly.GetTypes()
                    .Where(t => !t.IsAbstract && typeof(Migration).IsAssignableFrom(t))
                    .Select(t => (Type: t, Attribute: t.GetCustomAttribute<MigrationAttribute>()))
                    .Where(x => x.Attribute != null && pendingIds.Contains(x.Attribute.Id))
                    .ToList();

                foreach (var (type, attribute) in migrationTypes)
                {
                    // This needs a parameterless constructor. If construction or building
                    // UpOperations throws, the catch below returns the full synced set.
                    var instance = (Migration)Activator.CreateInstance(type);

                    foreach (var operation in instance.UpOperations)
                    {
                        if (operation is SqlOperation)
                        {
                            // Raw SQL can't be inspected — flag it, and add ManualCatchupEntityTypes
                            // if it reshapes a synced table.
                            if (logger != null)
                                logger.LogWarning(
                                    "Migration {Migration} contains raw SQL that cannot be inspected for sync catch-up. " +
                                    "If it reshapes a synced table, add the entity type to SyncCatchupTracker.ManualCatchupEntityTypes.",
                                    attribute.Id);
                            continue;
                        }

                        string table = operation switch
                        {
                            AddColumnOperation op => op.Table,
                            AlterColumnOperation op => op.Table,
                            RenameColumnOperation op => op.Table,
                            CreateTableOperation op => op.Name,
                            RenameTableOperation op => op.NewName ?? op.Name,
                            _ => null
                        };
                        if (table == null) continue;

                        // Table names are the PascalCase plural DB set names; SyncService's pull keys
                        // are their camelCase counterparts (Invoices→invoices, JobEstimateTemplates→
                        // jobEstimateTemplates). If no pull key matches the table, it isn't synced —
                        // no catch-up needed.
                        string key = char.ToLowerInvariant(table[0]) + table.Substring(1);
                        if (syncedTypes.Contains(key)) derived.Add(key);
                        else if (logger != null)
                            logger.LogDebug("Migration {Migration} touches table {Table}, which is not synced — no catch-up needed.",
                                attribute.Id, table);
                    }
                }
            }
            catch (Exception ex)
            {
                // If introspection itself breaks, fail SAFE: seed the full synced set.
                if (logger != null)
                    logger.LogError(ex, "Failed to derive catch-up entity types from pending migrations — " +
                        "falling back to a full catch-up of all synced types.");
                // The whole synced set is returned, even when some types were already derived
                // before the failure.
                return SyncService.AllEntityTypeNames.ToList();
            }

            // The order comes from the HashSet, not from the order of the migrations.
            return derived.ToList();
        }

        public void MarkPending(string versionMarker, IEnumerable<string> entityTypes)
        {
            // Only accept types SyncService can actually pull — the pull keys are the source of truth.
            var validated = new List<string>();
            // Input is matched case-insensitively but stored with the exact casing of the pull
            // key.
            foreach (var raw in entityTypes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var canonical = SyncService.AllEntityTypeNames
                    .FirstOrDefault(k => string.Equals(k, raw, StringComparison.OrdinalIgnoreCase));
                if (canonical != null) validated.Add(canonical);
                else _logger.LogWarning(
                    "Ignoring unknown catch-up entity type '{Type}' — not a SyncService pull key. Use the exact camelCase key from SyncService.AllEntityTypeNames.", raw);
            }
            // When nothing is valid, the file is not touched and the existing completions survive.
            if (!validated.Any()) return;

            lock (_fileLock)
            {
                var state = Load();
                // Types from an earlier mark are kept, so a later migration adds to the pending
                // list rather than replacing it.
                var merged = state.PendingEntityTypes.Concat(validated).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                state.MarkedAtVersion = versionMarker;
                state.PendingEntityTypes = merged;
                // Organisations that already finished the earlier set must now re-sync the whole
                // merged list.
                state.CompletedOrganizationIds = new List<int>(); // everyone must re-sync
                Save(state);
                _logger.LogInformation("Schema catch-up marked pending for {Marker}: {Types}",
                    versionMarker, string.Join(", ", merged));
            }
        }

        public List<string> GetPendingForOrganization(int organizationId)
        {
            lock (_fileLock)
            {
                var state = Load();
                if (!state.PendingEntityTypes.Any()) return new List<string>();
                // A completed organisation gets nothing, even though the types stay pending for
                // the others.
                if (state.CompletedOrganizationIds.Contains(organizationId)) return new List<string>();
                return state.PendingEntityTypes.ToList();
            }
        }

        public void MarkOrganizationComplete(int organizationId)
        {
            lock (_fileLock)
            {
                var state = Load();
                // A repeated completion call does not rewrite the file.
                if (!state.CompletedOrganizationIds.Contains(organizationId))
                {
                    state.CompletedOrganizationIds.Add(organizationId);
                    Save(state);
                }
                _logger.LogInformation("Schema catch-up completed for org {OrgId} (version {Version})",
                    organizationId, state.MarkedAtVersion);
            }
        }

        // ----- JSON file persistence -----

        private CatchupState Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // A JSON "null" document deserialises to null and yields a fresh state.
                    // Malformed JSON goes to the catch, and the next Save overwrites the file.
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
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                // A failed write is only logged. The next Load still sees the previous file
                // contents.
                File.WriteAllText(_filePath, json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not write {File}", FileName);
            }
        }
    }

}
