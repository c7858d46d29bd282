using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Models;
using Flex.Interfaces;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling data synchronization between mobile/desktop clients and the server.
    /// Uses push/pull model with conflict detection and resolution.
    /// </summary>
    public partial class SyncService : ISyncService
    {
        /// <summary>
        /// Syncs user role assignments. Only manages roles in UserRoles table, not user fields.
        /// Roles are assigned by built-in role names (SystemAdmin, OrganizationAdmin, Manager, User).
        /// Roles that are not built-in are ignored.
        /// </summary>
        private async Task SyncUserRolesAsync(string userId, Dictionary<string, object?> data, CancellationToken cancellationToken)
        {
            // Names are compared without regard to case, and payload names outside this set are
            // dropped before any database work.
            var builtInRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SystemAdmin", "OrganizationAdmin", "Manager", "User" };

            // Extract role names from sync payload
            var desiredRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // When "roles" is missing or null, the desired set stays empty, so every built-in role
            // the user now holds is removed below.
            if (data.TryGetValue("roles", out var rolesObj) && rolesObj != null)
            {
                // Handle both List<object> and JsonElement[]
                if (rolesObj is JsonElement jsonArray && jsonArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var element in jsonArray.EnumerateArray())
                    {
                        // GetString returns null for a JSON null, which is then skipped. Any
                        // element that is neither a string nor null makes GetString throw.
                        var roleName = element.GetString();
                        if (!string.IsNullOrEmpty(roleName) && builtInRoleNames.Contains(roleName))
                            desiredRoleNames.Add(roleName);
                    }
                }
                else if (rolesObj is List<object> list)
                {
                    foreach (var item in list)
                    {
                        // Null items are skipped, and other objects are matched by their ToString
                        // text.
                        var roleName = item?.ToString();
                        if (!string.IsNullOrEmpty(roleName) && builtInRoleNames.Contains(roleName))
                            desiredRoleNames.Add(roleName);
                    }
                }
            }

            // Load built-in roles
            var identityRoles = await _context.Roles
                .Where(r => builtInRoleNames.Contains(r.Name!))
                .ToListAsync(cancellationToken);
            // The lookup ignores case, so a payload name like "manager" resolves to the stored
            // "Manager" role. Two stored roles whose names differ only in case would make
            // ToDictionary throw on the duplicate key.
            var identityRoleLookup = identityRoles.ToDictionary(r => r.Name!, r => r.Id, StringComparer.OrdinalIgnoreCase);
            // These IDs limit the assignment query, so roles outside the built-in set are never
            // loaded and so never removed here.
            var identityRoleIds = identityRoles.Select(r => r.Id).ToList();

            // Load current role assignments for this user (only for built-in roles)
            var currentAssignments = await _context.UserRoles
                .Where(ur => ur.UserId == userId && identityRoleIds.Contains(ur.RoleId))
                .ToListAsync(cancellationToken);

            var currentRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var assignment in currentAssignments)
            {
                var role = identityRoles.FirstOrDefault(r => r.Id == assignment.RoleId);
                if (role != null && role.Name != null)
                    currentRoleNames.Add(role.Name);
            }

            // Add missing roles
            foreach (var roleName in desiredRoleNames)
            {
                // A desired role with no row in the Roles table is skipped without a message.
                // Because the comparison ignores case, a name that differs only in case from one
                // already assigned is not added twice.
                if (!currentRoleNames.Contains(roleName) && identityRoleLookup.TryGetValue(roleName, out var roleId))
                {
                    // Add and Remove only mark changes on _context. Nothing is saved in this
                    // method, so the changes stay pending until the context is saved.
                    _context.UserRoles.Add(new Microsoft.AspNetCore.Identity.IdentityUserRole<string> { UserId = userId, RoleId = roleId });
                    _logger.LogInformation("Added role {Role} to user {UserId}", roleName, userId);
                }
            }

            // Remove roles no longer desired
            foreach (var assignment in currentAssignments)
            {
                var role = identityRoles.FirstOrDefault(r => r.Id == assignment.RoleId);
                // A role that appears in the payload in any casing is kept. Only built-in roles
                // missing from the payload are removed.
                if (role != null && role.Name != null && !desiredRoleNames.Contains(role.Name))
                {
                    _context.UserRoles.Remove(assignment);
                    _logger.LogInformation("Removed role {Role} from user {UserId}", role.Name, userId);
                }
            }
        }

        /// <summary>
        /// Updates FK columns using raw SQL to bypass EF Core FK constraint validation.
        /// </summary>
        private async Task UpdateFkSyncIdsRawSqlAsync(string tableName, Dictionary<string, object?> fkSyncIds, Guid syncId, CancellationToken cancellationToken)
        {
            // An empty map returns early because it would leave the SET clause empty and make the
            // UPDATE invalid.
            if (fkSyncIds.Count == 0) return;

            // Build: UPDATE "TableName" SET "Field" = @p0, "Field2" = @p1 WHERE "SyncId" = @syncId
            var setClauses = new List<string>();
            var parameters = new List<object?>();
            var paramIndex = 0;

            foreach (var (fieldName, fkValue) in fkSyncIds)
            {
                // Field names are placed in the SQL as double-quoted identifiers with embedded
                // quotes doubled, and values always go through parameters. Each @pN must keep the
                // same position as its value in the parameters list.
                setClauses.Add($"\"{fieldName.Replace("\"", "\"\"")}\" = @p{paramIndex}");
                if (fkValue == null)
                    parameters.Add(DBNull.Value);
                else if (fkValue is JsonElement jsonEl)
                {
                    // JSON null and objects become DBNull, strings keep their text, and arrays
                    // keep their raw JSON. Numbers and booleans fall to ToString, so 42 is sent as
                    // "42".
                    if (jsonEl.ValueKind == JsonValueKind.Null)
                        parameters.Add(DBNull.Value);
                    else if (jsonEl.ValueKind == JsonValueKind.String)
                        parameters.Add(jsonEl.GetString());
                    else if (jsonEl.ValueKind == JsonValueKind.Array)
                        parameters.Add(jsonEl.GetRawText());
                    else if (jsonEl.ValueKind == JsonValueKind.Object)
                        // Nested objects are not valid FK values; store null instead.
                        parameters.Add(DBNull.Value);
                    else
                        parameters.Add(jsonEl.ToString());
                }
                else
                    parameters.Add(fkValue);
                // This must advance once per field so the next placeholder index equals
                // parameters.Count.
                paramIndex++;
            }

            // SyncId is matched as text against syncId.ToString(), which is lowercase and
            // hyphenated. Rows stored in any other text form won't match.
            var sql = $"UPDATE \"{tableName?.Replace("\"", "\"\"")}\" SET {string.Join(", ", setClauses)} WHERE \"SyncId\" = @syncId";

            var conn = _context.Database.GetDbConnection();
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            // Parameter names are rebuilt from the list index, which depends on the order the loop
            // above used.
            for (var i = 0; i < parameters.Count; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = $"@p{i}";
                p.Value = parameters[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }

            var syncIdParam = cmd.CreateParameter();
            syncIdParam.ParameterName = "@syncId";
            syncIdParam.Value = syncId.ToString();
            cmd.Parameters.Add(syncIdParam);

            // Closing in finally releases the connection opened here even when the command throws
            // or is cancelled.
            await _context.Database.OpenConnectionAsync(cancellationToken);
            try
            {
                // The affected-row count is ignored, so an update that matches no row is not
                // treated as an error.
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                await _context.Database.CloseConnectionAsync();
            }
        }
    }

    /// <summary>
    /// Request for pushing sync entities from client to server
    /// </summary>
    public class SyncPushRequest
    {
        public string DeviceId { get; set; } = string.Empty;
        public int OrganizationId { get; set; }
        public Guid OrganizationSyncId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public DateTime? LastSyncedUtc { get; set; }
        public Dictionary<string, List<SyncEntityData>> Entities { get; set; } = new();
    }

    /// <summary>
    /// Response from push operation with conflict information
    /// </summary>
    public class SyncPushResponse
    {
        public bool Success { get; set; }
        public int Accepted { get; set; }
        public int Rejected { get; set; }
        /// <summary>
        /// Conflicts, SuccessfulSyncIds and FailedEntities have no initializer, so they stay null
        /// until set.
        /// </summary>
        public List<SyncPushConflict> Conflicts { get; set; }
        public DateTime? ServerTimestampUtc { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// SyncIds that were successfully saved on the server (non-conflicted, non-failed).
        /// Only these should be marked as synced on the client.
        /// </summary>
        public List<Guid> SuccessfulSyncIds { get; set; }

        /// <summary>
        /// Per-entity failures from best-effort push (one entity's failure doesn't block others).
        /// </summary>
        public List<SyncEntityFailure> FailedEntities { get; set; }

        /// <summary>
        /// Resolved FK field values for newly assigned SyncIds.
        /// Key: SyncId, Value: dictionary of FK field name → resolved value.
        /// Client should update local entity FK fields using these mappings.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, object?>>? ResolvedFkSyncIds { get; set; }
    }

    /// <summary>
    /// Request for pulling sync entities from server
    /// </summary>
    public class SyncPullRequest
    {
        public string DeviceId { get; set; } = string.Empty;
        public int OrganizationId { get; set; }
        public Guid OrganizationSyncId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public DateTime? LastSyncedUtc { get; set; }
        public string? ContinuationToken { get; set; }

        /// <summary>
        /// Entity types to pull. If empty, pulls all syncable entities.
        /// </summary>
        public List<string> EntityTypes { get; set; } = new();

        /// <summary>
        /// Optional pull scope. "all" (or null) = no date filtering, pull all applicable
        /// entities. "sales-cycle" = apply past/future day horizons to date-bearing entities, pull all others.
        /// Only meaningful on the first page of a pull; ignored on continuation pages.
        /// </summary>
        public string? Scope { get; set; }

        /// <summary>
        /// Past-day horizon for "sales-cycle" scope (inclusive). Only meaningful on first page.
        /// </summary>
        public int? ScopePastDays { get; set; }

        /// <summary>
        /// Future-day horizon for "sales-cycle" scope (inclusive). Only meaningful on first page.
        /// </summary>
        public int? ScopeFutureDays { get; set; }
    }

    /// <summary>
    /// Response from pull operation
    /// </summary>
    public class SyncPullResponse
    {
        public bool Success { get; set; }
        public DateTime? ServerTimestampUtc { get; set; }
        public Dictionary<string, List<SyncEntityData>>? Entities { get; set; }
        public bool HasMore { get; set; }
        public string? ContinuationToken { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Generic container for sync entity data
    /// </summary>
    public class SyncEntityData
    {
        public Guid SyncId { get; set; }
        public int SyncVersion { get; set; }
        public DateTime? LastModifiedUtc { get; set; }
        public bool IsDeleted { get; set; }
        public Dictionary<string, object?>? Data { get; set; }
    }

    /// <summary>
    /// Request to fetch specific entities by SyncId for reconciliation.
    /// Used when client marked an entity as synced but cannot find it locally.
    /// </summary>
    public class SyncFetchRequest
    {
        public string DeviceId { get; set; } = string.Empty;
        public Guid OrganizationSyncId { get; set; }
        public string UserEmail { get; set; } = string.Empty;
        public Dictionary<string, List<Guid>> Entities { get; set; } = new();
    }

    /// <summary>
    /// Response from fetch-by-id operation
    /// </summary>
    public class SyncFetchResponse
    {
        public bool Success { get; set; }
        public Dictionary<string, List<SyncEntityData>>? Entities { get; set; }
        /// <summary>
        /// Entities that were requested but not found on the server.
        /// </summary>
        public Dictionary<string, List<Guid>>? NotFound { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Conflict information when push detects modification
    /// </summary>
    public class SyncPushConflict
    {
        public Guid SyncId { get; set; }
        public string EntityType { get; set; } = string.Empty;
        public int LocalVersion { get; set; }
        public int ServerVersion { get; set; }
        public Dictionary<string, object?>? LocalData { get; set; }
        public Dictionary<string, object?>? ServerData { get; set; }
        public string Resolution { get; set; } = string.Empty;
        /// <summary>
        /// Machine-readable conflict reason for representations where the numeric versions
        /// are not meaningful (e.g. FK-missing uses -1/-1 as a sentinel).
        /// Recognized values: "foreignKeyMissing".
        /// </summary>
        public string? Code { get; set; }
    }
}
