using System.Linq.Expressions;
using System.Reflection;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Push side: which local rows go out, and marking an organization's rows for a full re-push.
/// The entity types are those of <see cref="AllEntityTypeNames"/> that map to a table of the EF
/// model and implement <see cref="ISyncable"/>, taken in that (dependency) order.
/// </summary>
public partial class SyncService
{
    /// <summary>
    /// Collects up to <paramref name="batchSize"/> pending rows (IsPendingSync) of the organization,
    /// across all entity types, keyed by the camelCase entity-type name. Each row is serialized with
    /// its foreign keys carried as sync ids, so its reference navigations are loaded with it.
    /// </summary>
    private async Task<Dictionary<string, List<SyncEntityData>>> CollectPendingEntitiesAsync(
        int organizationId, CancellationToken cancellationToken, int batchSize)
    {
        var result = new Dictionary<string, List<SyncEntityData>>();
        var tracker = new BatchTracker { RemainingCapacity = batchSize };
        var method = typeof(SyncService).GetMethod(nameof(CollectPendingOfTypeAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;

        foreach (var (entityType, clrType) in SyncableEntityTypes())
        {
            if (tracker.RemainingCapacity <= 0) break;
            await (Task)method.MakeGenericMethod(clrType)
                .Invoke(this, [result, entityType, organizationId, tracker, cancellationToken])!;
        }
        return result;
    }

    private async Task CollectPendingOfTypeAsync<T>(
        Dictionary<string, List<SyncEntityData>> result, string key, int organizationId,
        BatchTracker tracker, CancellationToken cancellationToken) where T : class, ISyncable
    {
        var query = _context.Set<T>().IgnoreQueryFilters().AsNoTracking().Where(e => e.IsPendingSync);
        var orgFilter = OrganizationFilter<T>(organizationId);
        if (orgFilter != null) query = query.Where(orgFilter);

        // SerializeEntityWithSyncRefs reads each link's sync id from its navigation.
        foreach (var navigation in _context.Model.FindEntityType(typeof(T))!.GetNavigations())
        {
            if (!navigation.IsCollection && typeof(ISyncable).IsAssignableFrom(navigation.TargetEntityType.ClrType))
                query = query.Include(navigation.Name);
        }

        await CollectEntitiesWithLimitAsync(result, key, query, e => SerializeEntityWithSyncRefs(e), tracker, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<int> MarkAllOrganizationEntitiesForSyncAsync(int organizationId, CancellationToken cancellationToken = default)
    {
        var method = typeof(SyncService).GetMethod(nameof(MarkAllOfTypeForSyncAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;
        var total = 0;
        foreach (var (entityType, clrType) in SyncableEntityTypes())
        {
            try
            {
                total += await (Task<int>)method.MakeGenericMethod(clrType)
                    .Invoke(this, [organizationId, cancellationToken])!;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not mark {EntityType} rows of org {OrgId} for sync", entityType, organizationId);
            }
        }
        _logger.LogInformation("Marked {Count} row(s) of org {OrgId} for sync", total, organizationId);
        return total;
    }

    /// <summary>
    /// Sets IsPendingSync on every row of the organization in one UPDATE. It bypasses SaveChanges,
    /// so versions and timestamps stay as they are.
    /// </summary>
    private Task<int> MarkAllOfTypeForSyncAsync<T>(int organizationId, CancellationToken cancellationToken)
        where T : class, ISyncable
    {
        var query = _context.Set<T>().IgnoreQueryFilters();
        var orgFilter = OrganizationFilter<T>(organizationId);
        if (orgFilter != null) query = query.Where(orgFilter);
        return query.ExecuteUpdateAsync(s => s.SetProperty(e => EF.Property<bool>(e, nameof(ISyncable.IsPendingSync)), true), cancellationToken);
    }

    /// <summary>
    /// The entity types a sync moves: camelCase name and CLR type, in dependency order.
    /// </summary>
    private IEnumerable<(string EntityType, Type ClrType)> SyncableEntityTypes()
    {
        foreach (var entityType in AllEntityTypeNames)
        {
            var tableName = GetTableNameFromEntityType(entityType);
            if (tableName == null) continue;
            var clrType = _context.Model.GetEntityTypes()
                .FirstOrDefault(et => !et.IsOwned() && string.Equals(et.GetTableName(), tableName, StringComparison.OrdinalIgnoreCase))
                ?.ClrType;
            if (clrType != null && typeof(ISyncable).IsAssignableFrom(clrType))
                yield return (entityType, clrType);
        }
    }

    /// <summary>
    /// Rows of the organization: through the type's own OrganizationId, else through the nearest
    /// parent (up to three links towards principals, required links first) that has one. Null for
    /// a type with no such path: its rows are global and go with every organization.
    /// </summary>
    private Expression<Func<T, bool>>? OrganizationFilter<T>(int organizationId) where T : class
    {
        var root = _context.Model.FindEntityType(typeof(T));
        if (root == null) return null;
        var parameter = Expression.Parameter(typeof(T), "e");
        var queue = new Queue<(IEntityType Type, Expression Path, int Depth)>();
        queue.Enqueue((root, parameter, 0));
        while (queue.Count > 0)
        {
            var (type, path, depth) = queue.Dequeue();
            if (type.FindProperty("OrganizationId")?.PropertyInfo is { } orgProperty
                && (orgProperty.PropertyType == typeof(int) || orgProperty.PropertyType == typeof(int?)))
            {
                var body = Expression.Equal(
                    Expression.Convert(Expression.Property(path, orgProperty), typeof(int?)),
                    Expression.Constant(organizationId, typeof(int?)));
                return Expression.Lambda<Func<T, bool>>(body, parameter);
            }
            if (depth >= 3) continue;
            foreach (var navigation in type.GetNavigations()
                         .Where(n => !n.IsCollection && n.IsOnDependent && n.PropertyInfo != null && !n.TargetEntityType.IsOwned())
                         .OrderByDescending(n => n.ForeignKey.IsRequired))
            {
                queue.Enqueue((navigation.TargetEntityType, Expression.Property(path, navigation.PropertyInfo!), depth + 1));
            }
        }
        return null;
    }
}
