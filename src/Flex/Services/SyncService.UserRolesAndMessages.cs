using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Handles offline-first synchronization between client devices and server.
/// </summary>
public partial class SyncService : ISyncService
{
    /// <summary>
    /// Brings the user's built-in role assignments in line with the "roles" list of the pushed data.
    /// </summary>
    private async Task SyncUserRolesAsync(
        string userId,
        Dictionary<string, object> data,
        CancellationToken cancellationToken)
    {
        var builtInRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SystemAdmin", "OrganizationAdmin", "Manager", "User"
        };
        var requestedRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (data.TryGetValue("roles", out var rolesValue) && rolesValue != null)
        {
            if (rolesValue is JsonElement json && json.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in json.EnumerateArray())
                {
                    var roleName = item.GetString();
                    if (!string.IsNullOrEmpty(roleName) && builtInRoleNames.Contains(roleName))
                    {
                        requestedRoles.Add(roleName);
                    }
                }
            }
            else if (rolesValue is List<object> list)
            {
                foreach (var item in list)
                {
                    var roleName = item?.ToString();
                    if (!string.IsNullOrEmpty(roleName) && builtInRoleNames.Contains(roleName))
                    {
                        requestedRoles.Add(roleName);
                    }
                }
            }
        }

        var builtInRoles = await _context.Roles
            .Where(r => builtInRoleNames.Contains(r.Name!))
            .ToListAsync(cancellationToken);
        var roleIdsByName = builtInRoles.ToDictionary(r => r.Name!, r => r.Id, StringComparer.OrdinalIgnoreCase);
        var currentRoleIds = builtInRoles.Select(r => r.Id).ToList();

        var assignments = await _context.UserRoles
            .Where(ur => ur.UserId == userId && currentRoleIds.Contains(ur.RoleId))
            .ToListAsync(cancellationToken);

        var assignedRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in assignments)
        {
            var role = builtInRoles.FirstOrDefault(r => r.Id == assignment.RoleId);
            if (role != null && role.Name != null)
            {
                assignedRoleNames.Add(role.Name);
            }
        }

        foreach (var roleName in requestedRoles)
        {
            if (!assignedRoleNames.Contains(roleName) && roleIdsByName.TryGetValue(roleName, out var roleId))
            {
                _context.UserRoles.Add(new IdentityUserRole<string> { UserId = userId, RoleId = roleId });
                _logger.LogInformation("Added role {Role} to user {UserId}", roleName, userId);
            }
        }

        foreach (var assignment in assignments)
        {
            var role = builtInRoles.FirstOrDefault(r => r.Id == assignment.RoleId);
            if (role != null && role.Name != null && !requestedRoles.Contains(role.Name))
            {
                _context.UserRoles.Remove(assignment);
                _logger.LogInformation("Removed role {Role} from user {UserId}", role.Name, userId);
            }
        }
    }

    /// <summary>
    /// Writes resolved foreign-key values directly to the row identified by its SyncId.
    /// </summary>
    private async Task UpdateForeignKeySyncIdsAsync(
        string tableName,
        Guid syncId,
        Dictionary<string, object> fkSyncIds,
        CancellationToken cancellationToken)
    {
        if (fkSyncIds.Count == 0) return;

        var setClauses = new List<string>();
        var values = new List<object?>();
        var index = 0;

        foreach (var (column, value) in fkSyncIds)
        {
            setClauses.Add($"{QuoteIdentifier(column)} = @p{index}");

            if (value == null)
            {
                values.Add(DBNull.Value);
            }
            else if (value is JsonElement json)
            {
                if (json.ValueKind == JsonValueKind.Null)
                    values.Add(DBNull.Value);
                else if (json.ValueKind == JsonValueKind.String)
                    values.Add(json.GetString());
                else if (json.ValueKind == JsonValueKind.Array)
                    values.Add(json.GetRawText());
                else if (json.ValueKind == JsonValueKind.Object)
                    values.Add(DBNull.Value);
                else
                    values.Add(json.ToString());
            }
            else
            {
                values.Add(value);
            }

            index++;
        }

        var sql = $"UPDATE {QuoteIdentifier(tableName)} SET {string.Join(", ", setClauses)} WHERE \"SyncId\" = @syncId";

        var command = _context.Database.GetDbConnection().CreateCommand();
        command.CommandText = sql;

        for (var i = 0; i < values.Count; i++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = $"@p{i}";
            parameter.Value = values[i] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        var syncIdParameter = command.CreateParameter();
        syncIdParameter.ParameterName = "@syncId";
        syncIdParameter.Value = syncId.ToString();
        command.Parameters.Add(syncIdParameter);

        await _context.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            await _context.Database.CloseConnectionAsync();
        }
    }
}

/// <summary>
/// Represents a push request containing entities to sync to server
/// </summary>
public class SyncPushRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public int OrganizationId { get; set; }
    public Guid OrganizationSyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public Dictionary<string, List<SyncEntityData>> Entities { get; set; } = new();
}

/// <summary>
/// Response from push operation
/// </summary>
public class SyncPushResponse
{
    public bool Success { get; set; }
    public int Accepted { get; set; }
    public int Rejected { get; set; }
    public List<SyncPushConflict> Conflicts { get; set; }
    public DateTime? ServerTimestampUtc { get; set; }
    public string? Error { get; set; }
    public List<Guid> SuccessfulSyncIds { get; set; }
    public List<SyncEntityFailure> FailedEntities { get; set; }
    public Dictionary<Guid, Dictionary<string, object>>? ResolvedFkSyncIds { get; set; }
}

/// <summary>
/// Represents a pull request to fetch updates from server
/// </summary>
public class SyncPullRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public int OrganizationId { get; set; }
    public Guid OrganizationSyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public List<string> EntityTypes { get; set; } = new();
    
    /// <summary>
    /// Used for paginating large batches of entities.
    /// This is an opaque string representing the last seen position for each entity type.
    /// </summary>
    public string? ContinuationToken { get; set; }

    /// <summary>
    /// Task window the caller's local database currently holds, in days before and after today.
    /// Null means the caller didn't send the field.
    /// </summary>
    public int? ScopePastDays { get; set; }
    public int? ScopeFutureDays { get; set; }

    /// <summary>
    /// Window scope, e.g. <c>"all"</c> or <c>"active"</c>. Null means the caller didn't send the field.
    /// </summary>
    public string? Scope { get; set; }
}

/// <summary>
/// Response from pull operation
/// </summary>
public class SyncPullResponse
{
    public bool Success { get; set; }
    public DateTime? ServerTimestampUtc { get; set; }
    public Dictionary<string, List<SyncEntityData>> Entities { get; set; }
    public bool HasMore { get; set; }
    public string? ContinuationToken { get; set; }
    public string? Error { get; set; }
    public List<Guid>? ReminderScopeRemovals { get; set; }
}

/// <summary>
/// Represents entity data exchanged during sync
/// </summary>
public class SyncEntityData
{
    public Guid SyncId { get; set; }
    public int SyncVersion { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public bool IsDeleted { get; set; }
    public Dictionary<string, object> Data { get; set; }
}

/// <summary>
/// Request to fetch specific entities by SyncId when not available locally
/// </summary>
public class SyncFetchRequest
{
    public string DeviceId { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public Guid OrganizationSyncId { get; set; }
    /// <summary>
    /// Entity type name -> Set of SyncIds to fetch
    /// e.g., { "Task": ["guid1", "guid2"], "Location": ["guid3"] }
    /// </summary>
    public Dictionary<string, List<Guid>> Entities { get; set; } = new();
}

/// <summary>
/// Response containing requested entities
/// </summary>
public class SyncFetchResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Entity type name -> List of entities with full data
    /// </summary>
    public Dictionary<string, List<SyncEntityData>> Entities { get; set; }
    /// <summary>
    /// Entity type name -> List of SyncIds that were requested but not found/accessible
    /// </summary>
    public Dictionary<string, List<Guid>> NotFound { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Represents a push conflict between client and server data
/// </summary>
public class SyncPushConflict
{
    public Guid SyncId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public int LocalVersion { get; set; }
    public int ServerVersion { get; set; }
    public Dictionary<string, object>? LocalData { get; set; }
    public Dictionary<string, object>? ServerData { get; set; }
    public string Resolution { get; set; } = string.Empty;
    public string? Code { get; set; }
}
