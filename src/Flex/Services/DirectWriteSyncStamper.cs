/*
 * Stamps the Guid *SyncId and *SyncIds columns of synced rows being added or modified with the
 * SyncIds of the rows their int or string keys point at, then reports which organizations changed.
 * BuildPlan turns EF model metadata into scalar and array pairs once per CLR type and caches them
 * in Plans. SaveChangesAsync gathers the touched rows and their organization Ids before writing,
 * stamps what it can, runs the supplied save, fills pairs whose principal only got a real key
 * during that save and saves again, then raises the notification. Principal SyncIds come from
 * tracked entities, loaded navigations or batched queries built by reflection.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Serilog;

namespace Flex.Services;

/// <summary>
/// Direct-writer save pipeline: stamps derived *SyncId columns of synced rows
/// saved through the web app and notifies peers of the organizations whose rows
/// changed.
///
/// Everything is derived from EF model metadata:
///
///   * scalar pair:    <stem>SyncId (Guid) next to <stem>Id (int or string)
///                     -> principal's SyncId (FK navigation > FK owning <stem>Id
///                        > stem alias, qualifier-stripped); string keys point at
///                        ApplicationUser
///   * array pair:     a SyncIds column next to an Ids column on the same row
///                     (ArrayColumns) -> principal SyncIds resolved by Id.
///
/// Columns with no derivable principal stay null and are listed by LogPlanSummary.
/// </summary>
public static class DirectWriteSyncStamper
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(DirectWriteSyncStamper));

    // (table, SyncIds column, Ids column, principal table, comma-separated).
    private static readonly (string StemTable, string SyncIdsColumn, string IdsColumn, string PrincipalTable, bool IsCommaSeparated)[] ArrayColumns =
    [
        ("JobItems", "PreferredItemSyncIds", "PreferredItemIds", "Items", false),
        ("JobItems", "PreferredSourceLocationSyncIds", "PreferredSourceLocationIds", "Locations", false),
        ("SalesOrderItems", "PreferredItemSyncIds", "PreferredItemIds", "Items", false),
        ("SalesOrderItems", "PreferredSourceLocationSyncIds", "PreferredSourceLocationIds", "Locations", false),
        ("Items", "DirectCategorySyncIds", "DirectCategoryIds", "ItemCategories", false),
        ("ItemTemplates", "DirectCategorySyncIds", "DirectCategoryIds", "ItemCategories", false),
        ("Invoices", "SourceInvoiceSyncIds", "SourceInvoiceIds", "Invoices", false),
        ("LocationTransferItems", "GroupedItemSyncIds", "GroupedItemIds", "Items", true),
        // Transition rule endpoints.
        ("JobStatusDefinitions", "AllowedTransitionSyncIds", "AllowedTransitionsJson", "JobStatusDefinitions", false),
    ];

    // Stem aliases for principal inference when no FK resolves the principal:
    // entity name as it appears inside the SyncId column name.
    private static readonly Dictionary<string, string> StemAliases = new(StringComparer.Ordinal)
    {
        ["Transfer"] = "LocationTransferLog",
        ["User"] = "ApplicationUser",
        ["Category"] = "ItemCategory",
        ["Template"] = "ItemTemplate",
        ["Waypoint"] = "TransferWaypoint",
        ["Parent"] = "Item",
        ["Action"] = "ItemChangeLog",
    };

    /// <summary>
    /// Prefixes StemCandidates strips from a stem before retrying the lookup, e.g.
    /// DestinationLocation also tries Location; a prefix applies only when the stem is longer than
    /// it and starts with it, case-sensitively.
    /// </summary>
    private static readonly string[] StemQualifiers =
    {
        "Old", "New", "Related", "Active", "Source", "Current", "Destination",
        "Referenced", "Similar", "Actual", "Dependent", "Selected", "Default",
        "Receiving", "Consolidated", "Refunded", "SubUnit", "Created", "Undone",
        "Delivery", "JobSite", "Original",
    };

    /// <summary>
    /// Plan cache keyed by CLR type and shared by every context and thread for the life of the
    /// process; once built, a type's plan is never rebuilt. GetOrAdd may run BuildPlan more than
    /// once under contention, but only one result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, EntityPlan> Plans = new();
    /// <summary>
    /// Organization Id to SyncId cache shared across contexts; only non-empty SyncIds are stored
    /// and no entry is ever removed, so a cached organization is not queried again.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Guid> OrgSyncIdCache = new();

    /// <summary>
    /// One &lt;stem&gt;SyncId column and the key column that feeds it. NavigationName is set only
    /// when a reference navigation to the principal exists, PrincipalKeyProperty is the principal
    /// column the key is matched against (Id unless an FK names another), and KeyClrType is the
    /// non-nullable int or string key type.
    /// </summary>
    private sealed record ScalarPair(
        string SyncIdProperty,
        string IdProperty,
        string? NavigationName,
        Type PrincipalClrType,
        string PrincipalKeyProperty,
        Type KeyClrType);

    /// <summary>
    /// A list-valued SyncIds column filled from the id list in IdsProperty; the ids are looked up
    /// as int against the principal's Id column, and IsCommaSeparated is handed to the formatter
    /// unchanged.
    /// </summary>
    private sealed record ArrayPair(
        string SyncIdsProperty,
        string IdsProperty,
        Type PrincipalClrType,
        bool IsCommaSeparated);

    /// <summary>
    /// A scalar pair whose key was temporary before the first save and had no loaded navigation;
    /// kept so the post-save pass can retry it.
    /// </summary>
    private sealed record DeferredScalar(EntityEntry Entry, ScalarPair Pair);

    /// <summary>
    /// Per-type stamping plan. Unresolvable holds text for SyncId columns that are skipped at save
    /// time and only reported by LogPlanSummary; HasOrganizationId decides whether the organization
    /// scope comes from the row itself or through an FK.
    /// </summary>
    private sealed class EntityPlan
    {
        public List<ScalarPair> Scalars { get; } = new();
        public List<ArrayPair> Arrays { get; } = new();
        public List<string> Unresolvable { get; } = new();
        public bool HasOrganizationId { get; set; }
    }

    private static EntityPlan GetPlan(IEntityType entityType)
    {
        // Builds the plan on first use of the entity's CLR type and returns the cached one
        // afterwards.
        return Plans.GetOrAdd(entityType.ClrType, _ => BuildPlan(entityType));
    }

    private static EntityPlan BuildPlan(IEntityType entityType)
    {
        var plan = new EntityPlan { HasOrganizationId = entityType.FindProperty("OrganizationId") != null };
        var model = entityType.Model;

        foreach (var property in entityType.GetProperties())
        {
            var name = property.Name;
            // Only Guid or Guid? properties ending in SyncId, other than the row's own SyncId, are
            // candidates.
            if (name == "SyncId" || !name.EndsWith("SyncId", StringComparison.Ordinal)) continue;
            var valueType = property.ClrType;
            if (valueType != typeof(Guid?) && valueType != typeof(Guid)) continue;

            // Drops the SyncId suffix, e.g. LocationSyncId gives stem Location and
            // CreatedByUserSyncId gives CreatedByUser.
            var stem = name[..^"SyncId".Length];
            string idPropertyName;
            string? navigationName = null;
            Type keyClrType;
            Type? principalClr = null;
            string principalKeyProperty = "Id";

            // 1) FK navigation: stem is a reference navigation whose FK owns exactly
            //    one column.
            var navigation = entityType.FindNavigation(stem);
            // IsOnDependent means the navigation points from this row to its principal, so the FK
            // column lives on this row; composite FKs fall through to step 2.
            if (navigation is { IsOnDependent: true } &&
                navigation.ForeignKey.Properties.Count == 1)
            {
                var foreignKey = navigation.ForeignKey;
                var idProp = foreignKey.Properties[0];
                idPropertyName = idProp.Name;
                navigationName = navigation.Name;
                // Unwrapping int? lets optional FKs pass the int-or-string check below.
                keyClrType = Nullable.GetUnderlyingType(idProp.ClrType) ?? idProp.ClrType;
                principalClr = foreignKey.PrincipalEntityType.ClrType;
                // The principal key may be an alternate key rather than Id; the batched query
                // later matches on this column. A single-column FK has a single-column principal
                // key, so index 0 is the whole key.
                principalKeyProperty = foreignKey.PrincipalKey.Properties[0].Name;
            }
            else
            {
                // 2) Co-located "<stem>Id" property, possibly backed by an
                //    unnavigated FK.
                navigation = null;
                var idProp = entityType.FindProperty(stem + "Id");
                // Without a <stem>Id property there is nothing to look up from, and the column is
                // skipped without being listed as unresolvable.
                if (idProp == null)
                {
                    continue;
                }
                keyClrType = Nullable.GetUnderlyingType(idProp.ClrType) ?? idProp.ClrType;
                idPropertyName = idProp.Name;

                // FK owning exactly this property (navigation may be absent).
                var fk = entityType.GetForeignKeys()
                    .FirstOrDefault(f => f.Properties.Count == 1 && ReferenceEquals(f.Properties[0], idProp));
                // An FK on the column fixes the principal even with no navigation; ReferenceEquals
                // compares the metadata property objects themselves.
                if (fk != null)
                {
                    principalClr = fk.PrincipalEntityType.ClrType;
                    principalKeyProperty = fk.PrincipalKey.Properties[0].Name;
                }
                // The FK's navigation is recorded when present so a loaded principal can supply
                // its SyncId without a query.
                if (fk?.DependentToPrincipal != null)
                {
                    navigation = fk.DependentToPrincipal;
                    navigationName = navigation.Name;
                }
            }

            // Only int and string keys are supported; a column with any other key type is left out
            // of the plan without an Unresolvable entry.
            if (keyClrType != typeof(int) && keyClrType != typeof(string)) continue;

            // 3) Principal type when no FK resolved it: string keys are users,
            //    others are guessed from the stem.
            if (principalClr == null)
            {
                // String keys are taken as ApplicationUser keys; int keys go through
                // GuessPrincipal, e.g. stem DestinationLocation tries DestinationLocation, then
                // Location.
                principalClr = keyClrType == typeof(string)
                    ? typeof(ApplicationUser)
                    : GuessPrincipal(model, stem);
            }

            // A principal without its own SyncId property has no value to copy, so the column is
            // recorded as unresolvable instead of stamped.
            if (principalClr == null || model.FindEntityType(principalClr)?.FindProperty("SyncId") == null)
            {
                plan.Unresolvable.Add($"{name} ({idPropertyName})");
                continue;
            }

            plan.Scalars.Add(new ScalarPair(
                name, idPropertyName, navigationName, principalClr, principalKeyProperty, keyClrType));
        }

        // Array pairs on this table.
        var tableName = entityType.GetTableName();
        // Table names compare case-insensitively; a listed pair whose columns or principal table
        // are absent from the model is recorded with the reason instead of failing the build.
        foreach (var (stemTable, syncIdsColumn, idsColumn, principalTable, isCommaSeparated) in ArrayColumns)
        {
            if (!string.Equals(stemTable, tableName, StringComparison.OrdinalIgnoreCase)) continue;
            if (entityType.FindProperty(syncIdsColumn) == null || entityType.FindProperty(idsColumn) == null)
            {
                plan.Unresolvable.Add($"{syncIdsColumn} ({idsColumn}) — column missing on model");
                continue;
            }
            // The first entity type mapped to the principal table is taken as the principal.
            var principalClr = model.GetEntityTypes()
                .FirstOrDefault(t => string.Equals(t.GetTableName(), principalTable, StringComparison.OrdinalIgnoreCase))
                ?.ClrType;
            if (principalClr == null)
            {
                plan.Unresolvable.Add($"{syncIdsColumn} ({idsColumn}) — principal table {principalTable} not on model");
                continue;
            }
            plan.Arrays.Add(new ArrayPair(syncIdsColumn, idsColumn, principalClr, isCommaSeparated));
        }

        return plan;
    }

    /// <summary>
    /// Tries each candidate name in order against the simple CLR names of the model's entity types
    /// and returns the first with a SyncId property; a matching type without SyncId is passed over
    /// and the search goes on.
    /// </summary>
    private static Type? GuessPrincipal(IModel model, string stem)
    {
        foreach (var candidate in StemCandidates(stem))
        {
            var entityType = model.GetEntityTypes().FirstOrDefault(t => t.ClrType.Name == candidate);
            if (entityType?.FindProperty("SyncId") != null) return entityType.ClrType;
        }
        return null;
    }

    /// <summary>
    /// Yields the stem, its alias, then for each matching qualifier the stripped stem and its
    /// alias. Example: OldCategory yields OldCategory, Category, ItemCategory; Parent yields
    /// Parent, then Item.
    /// </summary>
    private static IEnumerable<string> StemCandidates(string stem)
    {
        yield return stem;
        if (StemAliases.TryGetValue(stem, out var aliased)) yield return aliased;
        foreach (var qualifier in StemQualifiers)
        {
            // The length check stops a stem equal to a qualifier, such as Source, from stripping
            // to an empty name.
            if (stem.Length <= qualifier.Length || !stem.StartsWith(qualifier, StringComparison.Ordinal)) continue;
            var stripped = stem[qualifier.Length..];
            yield return stripped;
            if (StemAliases.TryGetValue(stripped, out var strippedAliased)) yield return strippedAliased;
        }
    }

    /// <summary>
    /// Logs pair counts and the SyncId columns the metadata cannot derive a
    /// principal for.
    /// </summary>
    public static void LogPlanSummary(ApplicationDbContext context)
    {
        var scalarCount = 0;
        var arrayCount = 0;
        var unresolved = new List<string>();
        foreach (var entityType in context.Model.GetEntityTypes())
        {
            // Owned types and types not implementing ISyncable are left out; calling this also
            // builds and caches the plan of every remaining type up front.
            if (entityType.IsOwned()) continue;
            if (!typeof(ISyncable).IsAssignableFrom(entityType.ClrType)) continue;
            var plan = GetPlan(entityType);
            scalarCount += plan.Scalars.Count;
            arrayCount += plan.Arrays.Count;
            // Each unresolved entry is prefixed with its entity name so columns of different types
            // can be told apart.
            unresolved.AddRange(plan.Unresolvable.Select(u => $"{entityType.ClrType.Name}.{u}"));
        }
        Log.Information(
            "Direct-writer mode: {Scalars} scalar and {Arrays} array SyncId pairs will be filled on save; {Unresolved} unresolvable",
            scalarCount, arrayCount, unresolved.Count);
        if (unresolved.Count > 0)
        {
            Log.Warning(
                "Direct-writer mode: SyncId columns with no derivable principal (left null on web writes): {Columns}",
                string.Join(", ", unresolved));
        }
    }

    /// <summary>
    /// baseSave performs the real save and its first return value is what this method returns; when
    /// a deferred pass runs, baseSave is called again and that count is discarded. useAsync chooses
    /// between ToListAsync and ToList for the organization query and whether ct reaches the column
    /// loads.
    /// </summary>
    public static async Task<int> SaveChangesAsync(
        ApplicationDbContext context,
        Func<CancellationToken, Task<int>> baseSave,
        bool useAsync,
        CancellationToken ct = default)
    {
        // Only synced entries in Added, Modified or Deleted state are considered; the list is
        // materialized because saving changes entry states.
        var touched = context.ChangeTracker
            .Entries<ISyncable>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        // With no synced row touched, the save runs as is and no notification is raised.
        if (touched.Count == 0)
        {
            return await baseSave(ct);
        }

        LogUntombstonedHardDeletes(touched);

        // Current OrganizationId of every touched synced row (read before the
        // main write, using pre-delete values for Deleted entities): the
        // data-change notification below tells peers to re-pull whenever an
        // org's rows change. Resolved through a scalar OrganizationId, or an
        // org-scoped principal reachable via a single-column FK.
        var orgIds = await CollectOrganizationIdsAsync(context, touched, useAsync, ct);

        // Deleted rows are never stamped; only Added and Modified rows get their SyncId columns
        // filled.
        var needsFill = touched
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .ToList();

        // Runs before baseSave so the stamped values go out in the same save; pairs whose
        // principal is itself new in this save and not reachable by navigation come back as
        // deferred.
        var deferred = await FillSyncIdsAsync(context, needsFill, preSave: true, useAsync, ct);
        var result = await baseSave(ct);

        // Secondary pass: pairs whose principal key was still temporary before
        // the first save.
        if (deferred.Count > 0 && await FillDeferredAsync(context, deferred, useAsync, ct))
        {
            // The second save writes only the SyncIds filled once keys became real, and runs only
            // when at least one deferred pair resolved.
            await baseSave(ct);
        }

        // Raised after the saves so peers that pull in response see the written rows; orgIds were
        // captured earlier because Deleted entries are detached once the save accepts changes.
        await RaiseDirectWriteCompletedAsync(context, orgIds, useAsync, ct);
        return result;
    }

    /// <summary>
    /// A Deleted synced entity whose type is not hard-delete tombstoned produces no
    /// SyncDeletionLog row, so devices keep their copy. Logged at Debug level.
    /// </summary>
    private static void LogUntombstonedHardDeletes(List<EntityEntry<ISyncable>> touched)
    {
        foreach (var e in touched)
        {
            if (e.State != EntityState.Deleted) continue;
            var entityClr = e.Entity.GetType();
            // Whether a type is tombstoned is decided by ApplicationDbContext; this only logs and
            // does not change the delete.
            if (!ApplicationDbContext.IsHardDeleteTombstoned(entityClr))
            {
                Log.Debug(
                    "Direct-writer mode: hard delete of synced {Entity} {SyncId} produces no SyncDeletionLog tombstone — devices will keep their copy",
                    entityClr.Name, e.Entity.SyncId);
            }
        }
    }

    /// <summary>
    /// Per scalar pair the order is: keep an existing value, handle a temporary key (navigation or
    /// defer), try the tracked-entity map, try a loaded navigation, then batch a database query.
    /// With preSave false, temporary keys are skipped without deferring, so the post-save pass
    /// never defers again.
    /// </summary>
    private static async Task<List<DeferredScalar>> FillSyncIdsAsync(
        ApplicationDbContext context,
        List<EntityEntry<ISyncable>> entries,
        bool preSave,
        bool useAsync,
        CancellationToken ct)
    {
        var deferred = new List<DeferredScalar>();
        if (entries.Count == 0) return deferred;

        // Built once per call and covers principals already saved in this context, so their keys
        // resolve without a query.
        var tracked = BuildTrackedSyncIdMap(context);

        var scalarRequests = new List<(EntityEntry Entry, ScalarPair Pair, object Key)>();
        var arrayRequests = new List<(EntityEntry Entry, ArrayPair Pair, List<int> LocalIds)>();

        foreach (var entry in entries)
        {
            var plan = GetPlan(entry.Metadata);
            foreach (var pair in plan.Scalars)
            {
                // A non-empty SyncId is never overwritten, so a value set by the caller or an
                // earlier pass stays even if the Id column changed on a Modified row.
                if (HasSyncId(entry, pair.SyncIdProperty)) continue;
                var idProp = entry.Property(pair.IdProperty);
                var key = idProp.CurrentValue;

                if (idProp.IsTemporary)
                {
                    // New principal in the same save: navigation-backed pairs read
                    // its SyncId directly; the rest defer to the post-save pass.
                    var fromNav = TryNavigationSyncId(entry, pair);
                    if (fromNav.HasValue)
                    {
                        entry.Property(pair.SyncIdProperty).CurrentValue = fromNav;
                    }
                    else if (preSave)
                    {
                        // Only the pre-save pass defers; FillDeferredAsync calls with preSave
                        // false.
                        deferred.Add(new DeferredScalar(entry, pair));
                    }
                    continue;
                }

                // Null, zero, negative or empty keys mean no principal, e.g. an optional FK
                // holding null, so the column is left as it is.
                if (!IsUsableKey(key)) continue;

                // A tracked principal with a persisted key supplies its SyncId directly.
                if (tracked.TryGetValue((pair.PrincipalClrType, key!), out var syncId))
                {
                    entry.Property(pair.SyncIdProperty).CurrentValue = syncId;
                    continue;
                }

                // Navigation-backed pairs resolve without a database round trip.
                var fromNavigation = TryNavigationSyncId(entry, pair);
                if (fromNavigation.HasValue)
                {
                    entry.Property(pair.SyncIdProperty).CurrentValue = fromNavigation;
                    continue;
                }

                // Left for the batched query; the key is a boxed int or string, which compares by
                // value as a dictionary key.
                scalarRequests.Add((entry, pair, key!));
            }

            foreach (var pair in plan.Arrays)
            {
                var current = entry.Property(pair.SyncIdsProperty).CurrentValue as string;
                // An array column is filled only while it counts as an empty list, so an already
                // stamped list is kept.
                if (!JobStatusTransitionSyncIds.IsEmptyList(current)) continue;

                var localIds = JobStatusTransitionSyncIds.ParseLocalIds(entry.Property(pair.IdsProperty).CurrentValue as string);
                // A row with no local ids has nothing to resolve.
                if (localIds.Count == 0) continue;
                arrayRequests.Add((entry, pair, localIds));
            }
        }

        if (scalarRequests.Count == 0 && arrayRequests.Count == 0) return deferred;

        // One query batch per (principal entity, key property): resolve SyncId by FK value.
        var grouped = new Dictionary<(Type Principal, Type KeyType, string KeyName), HashSet<object>>();
        // Keys are grouped by principal type, key type and key column so each group becomes one
        // query batch; the HashSet drops duplicate keys from different rows.
        foreach (var (_, pair, key) in scalarRequests)
        {
            Add(grouped, (pair.PrincipalClrType, pair.KeyClrType, pair.PrincipalKeyProperty), key);
        }
        foreach (var (_, pair, localIds) in arrayRequests)
        {
            foreach (var localId in localIds)
            {
                // Array ids already in the tracked map are not queried again; array ids are int
                // keys matched against Id.
                if (!tracked.ContainsKey((pair.PrincipalClrType, localId)))
                {
                    Add(grouped, (pair.PrincipalClrType, typeof(int), "Id"), localId);
                }
            }
        }

        // Seeded with the tracked map so array ids skipped above still resolve in the merge below,
        // e.g. with (Items, 7) tracked, ids [7, 9] query only 9 yet both resolve.
        var resolved = new Dictionary<(Type, object), Guid>(tracked);
        foreach (var ((principal, keyType, keyName), keys) in grouped)
        {
            foreach (var row in await LoadColumnAsync<Guid>(context, principal, keyType, keyName, "SyncId", keys, useAsync, ct))
            {
                // A row whose SyncId is Guid.Empty is dropped, leaving that key unresolved rather
                // than stamping an empty Guid.
                if (row.Value != Guid.Empty) resolved[(principal, row.Key)] = row.Value;
            }
        }

        // A scalar key the query did not find leaves its column untouched.
        foreach (var (entry, pair, key) in scalarRequests)
        {
            if (resolved.TryGetValue((pair.PrincipalClrType, key), out var syncId))
            {
                entry.Property(pair.SyncIdProperty).CurrentValue = syncId;
            }
        }
        foreach (var (entry, pair, localIds) in arrayRequests)
        {
            // Ids that did not resolve are dropped, so the stamped list can be shorter than the id
            // list and no longer line up by position, e.g. ids [3, 5, 8] with 5 missing give two
            // SyncIds.
            var values = new List<Guid>();
            foreach (var localId in localIds)
            {
                if (resolved.TryGetValue((pair.PrincipalClrType, localId), out var syncId)) values.Add(syncId);
            }
            var stamped = JobStatusTransitionSyncIds.FormatSyncIds(values, pair.IsCommaSeparated);
            // A null from FormatSyncIds leaves the column as it was.
            if (stamped != null) entry.Property(pair.SyncIdsProperty).CurrentValue = stamped;
        }

        return deferred;
    }

    /// <summary>
    /// Re-runs the fill for the deferred entries after the first save and
    /// reports whether any deferred scalar is now filled.
    /// </summary>
    private static async Task<bool> FillDeferredAsync(
        ApplicationDbContext context,
        List<DeferredScalar> deferred,
        bool useAsync,
        CancellationToken ct)
    {
        // Deduplicated by entity because one entry can carry several deferred pairs; each is
        // fetched again from the context as an EntityEntry<ISyncable> so the shared fill can take
        // it.
        var entries = deferred
            .Select(d => d.Entry.Entity)
            .Distinct()
            .Select(e => context.Entry((ISyncable)e))
            .ToList();

        // After the save the keys are real, so the tracked map and query paths apply; every pair
        // of these entries is checked again, but columns already filled are skipped. Setting
        // CurrentValue on the now Unchanged entries marks them Modified, which the second baseSave
        // then writes.
        await FillSyncIdsAsync(context, entries, preSave: false, useAsync, ct);

        // True when any deferred column now holds a value; when none resolved, the caller skips
        // the second save.
        return deferred.Any(d => HasSyncId(d.Entry, d.Pair.SyncIdProperty));
    }

    /// <summary>
    /// Navigation-backed principal SyncId, or null when the pair has no
    /// navigation, the navigation is not loaded or its SyncId is empty.
    /// </summary>
    private static Guid? TryNavigationSyncId(EntityEntry entry, ScalarPair pair)
    {
        if (pair.NavigationName == null) return null;
        try
        {
            // Reads the navigation's current target from the change tracker; nothing is loaded
            // from the database here.
            var reference = entry.Reference(pair.NavigationName);
            if (reference.TargetEntry?.Entity is ISyncable principal &&
                principal.SyncId != Guid.Empty)
            {
                return principal.SyncId;
            }
        }
        catch (InvalidOperationException)
        {
            // Not a reference navigation on this entity type — fall back to DB.
        }
        return null;
    }

    /// <summary>
    /// Synced entities already in the change tracker with a persisted
    /// single-column key, mapped to their SyncId, so such principals resolve
    /// without a database round trip.
    /// </summary>
    private static Dictionary<(Type, object), Guid> BuildTrackedSyncIdMap(DbContext context)
    {
        var map = new Dictionary<(Type, object), Guid>();
        foreach (var entry in context.ChangeTracker.Entries())
        {
            if (entry.Entity is not ISyncable syncable || syncable.SyncId == Guid.Empty) continue;
            if (entry.State is EntityState.Deleted or EntityState.Detached) continue;
            var key = entry.Metadata.FindPrimaryKey();
            // A composite or missing primary key cannot map to one value, so such entries are
            // skipped.
            if (key?.Properties.Count != 1) continue;
            var keyProp = entry.Property(key.Properties[0].Name);
            // Temporary keys are left out because their values are replaced during the save.
            if (keyProp.IsTemporary || !IsUsableKey(keyProp.CurrentValue)) continue;
            map[(entry.Metadata.ClrType, keyProp.CurrentValue!)] = syncable.SyncId;
        }
        return map;
    }

    private static bool HasSyncId(EntityEntry entry, string property)
    {
        // Null, a non-Guid value and Guid.Empty all count as unset.
        return entry.Property(property).CurrentValue is Guid syncId && syncId != Guid.Empty;
    }

    private static bool IsUsableKey(object? key)
    {
        // Only positive ints and non-empty strings count as real keys; null, 0, negatives and
        // every other type do not.
        return key switch
        {
            int i => i > 0,
            string s => s.Length > 0,
            _ => false,
        };
    }

    private static void Add<TKey>(Dictionary<TKey, HashSet<object>> dict, TKey key, object value)
        where TKey : notnull
    {
        // Creates the bucket on first use; a repeated value collapses in the HashSet.
        if (!dict.TryGetValue(key, out var set)) dict[key] = set = new HashSet<object>();
        set.Add(value);
    }

    /// <summary>
    /// Organization scope of every touched synced row: a scalar OrganizationId
    /// (original value for Deleted rows), otherwise the OrganizationId of the
    /// principal behind the first single-column FK to an organization-scoped
    /// entity — read from the tracked principal when loaded, else loaded from the
    /// database in one batch per principal key. Query filters are ignored.
    /// </summary>
    private static async Task<HashSet<int>> CollectOrganizationIdsAsync(
        ApplicationDbContext context,
        List<EntityEntry<ISyncable>> touched,
        bool useAsync,
        CancellationToken ct)
    {
        var orgIds = new HashSet<int>();

        // Grouped like FillSyncIdsAsync: one query batch per principal key.
        var grouped = new Dictionary<(Type Principal, Type KeyType, string KeyName), HashSet<object>>();

        foreach (var entry in touched)
        {
            var plan = GetPlan(entry.Metadata);
            // A row without its own OrganizationId takes it from the first single-column FK, in
            // model order, whose principal has an OrganizationId.
            if (!plan.HasOrganizationId)
            {
                foreach (var fk in entry.Metadata.GetForeignKeys())
                {
                    if (fk.Properties.Count != 1 ||
                        fk.PrincipalEntityType.FindProperty("OrganizationId") == null)
                    {
                        continue;
                    }
                    var navigation = fk.DependentToPrincipal;
                    if (navigation != null)
                    {
                        // A loaded principal supplies its OrganizationId directly.
                        try
                        {
                            var principal = entry.Reference(navigation.Name).TargetEntry;
                            // When the principal is not loaded or its OrganizationId is not
                            // positive, the key path below still runs for the same FK.
                            if (principal != null && principal.Property("OrganizationId").CurrentValue is int navOrgId && navOrgId > 0)
                            {
                                orgIds.Add(navOrgId);
                                break;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            // Not a reference navigation on this entry — use the key below.
                        }
                    }
                    var idProp = entry.Property(fk.Properties[0].Name);
                    // Deleted rows use the original key, the value the row has in the database.
                    var key = entry.State == EntityState.Deleted
                        ? idProp.OriginalValue
                        : idProp.CurrentValue;
                    // A temporary or unusable key moves on to the next FK instead of ending the
                    // search for this row.
                    if (idProp.IsTemporary || !IsUsableKey(key)) continue;
                    var keyType = Nullable.GetUnderlyingType(fk.Properties[0].ClrType) ?? fk.Properties[0].ClrType;
                    if (keyType != typeof(int) && keyType != typeof(string)) continue;
                    Add(grouped, (fk.PrincipalEntityType.ClrType, keyType, fk.PrincipalKey.Properties[0].Name), key!);
                    // Only one FK per row is queued; break stops at the first usable one.
                    break;
                }
                // Rows without an OrganizationId column never reach the scalar read below.
                continue;
            }
            var property = entry.Property("OrganizationId");
            // Deleted entities: use the original value.
            var value = entry.State == EntityState.Deleted ? property.OriginalValue : property.CurrentValue;
            // Null, zero and negative values mean no organization and are ignored.
            if (value is int orgId && orgId > 0) orgIds.Add(orgId);
        }

        foreach (var ((principal, keyType, keyName), keys) in grouped)
        {
            // One batched query per principal key group reads the principals' OrganizationId;
            // non-positive values are dropped.
            foreach (var row in await LoadColumnAsync<int>(context, principal, keyType, keyName, "OrganizationId", keys, useAsync, ct))
            {
                if (row.Value > 0) orgIds.Add(row.Value);
            }
        }

        return orgIds;
    }

    /// <summary>
    /// Notifies peer sync (ApplicationDbContext.RaiseDirectWriteCompleted) with the
    /// SyncIds of the organizations whose synced rows changed, so devices pull
    /// promptly instead of waiting out their poll interval. Does nothing when no
    /// organization changed. Organization SyncIds are cached per Id; failures are
    /// logged and swallowed.
    /// </summary>
    private static async Task RaiseDirectWriteCompletedAsync(
        ApplicationDbContext context,
        HashSet<int> orgIds,
        bool useAsync,
        CancellationToken ct)
    {
        // No organization changed, so neither a query nor a notification happens.
        if (orgIds.Count == 0) return;

        try
        {
            // Only Ids not yet cached are queried; query filters are ignored so organizations
            // hidden by a filter still resolve.
            var missing = orgIds.Where(id => !OrgSyncIdCache.ContainsKey(id)).ToList();
            if (missing.Count > 0)
            {
                List<(int Id, Guid SyncId)> rows = useAsync
                    ? await context.Organizations.IgnoreQueryFilters()
                        .Where(o => missing.Contains(o.Id))
                        .Select(o => new { o.Id, o.SyncId })
                        .ToListAsync(ct)
                        .ContinueWith(t => t.Result.Select(r => (r.Id, r.SyncId)).ToList(), ct)
                    : context.Organizations.IgnoreQueryFilters()
                        .Where(o => missing.Contains(o.Id))
                        .Select(o => new { o.Id, o.SyncId })
                        .ToList()
                        .Select(r => (r.Id, r.SyncId))
                        .ToList();

                foreach (var (id, syncId) in rows)
                {
                    // An empty SyncId is not cached, so that organization is queried again on the
                    // next save and left out of this notification.
                    if (syncId != Guid.Empty) OrgSyncIdCache[id] = syncId;
                }
            }

            // Distinct keeps one entry per SyncId; the list may end up empty and is still raised.
            var syncIds = orgIds
                .Select(id => OrgSyncIdCache.TryGetValue(id, out var s) ? s : Guid.Empty)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToList();

            ApplicationDbContext.RaiseDirectWriteCompleted(syncIds);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is logged and not rethrown, so a save that
            // already succeeded still returns its result.
            Log.Warning(ex, "Direct-writer mode: DirectWriteCompleted notification failed");
        }
    }

    /// <summary>
    /// A class with setters so the projection can be built with MemberInit, which EF translates
    /// into a select of just the two columns.
    /// </summary>
    private sealed class KeyValueRow<TKey, TValue>
    {
        public TKey Key { get; set; } = default!;
        public TValue Value { get; set; } = default!;
    }

    /// <summary>
    /// Open generic LoadColumnCoreAsync, closed on each call with principal, key and value types
    /// known only at runtime.
    /// </summary>
    private static readonly MethodInfo LoadColumnMethod = typeof(DirectWriteSyncStamper)
        .GetMethod(nameof(LoadColumnCoreAsync), BindingFlags.Static | BindingFlags.NonPublic)!;

    private static async Task<Dictionary<object, TValue>> LoadColumnAsync<TValue>(
        DbContext context,
        Type principalClrType,
        Type keyClrType,
        string keyName,
        string columnName,
        HashSet<object> keys,
        bool useAsync,
        CancellationToken ct)
    {
        // Example: principal Item, key int, column SyncId closes to LoadColumnCoreAsync<Item, int,
        // Guid>; Invoke returns the task as object and the cast matches because both methods share
        // TValue.
        return await (Task<Dictionary<object, TValue>>)LoadColumnMethod
            .MakeGenericMethod(principalClrType, keyClrType, typeof(TValue))
            .Invoke(null, new object[] { context, keyName, columnName, keys, useAsync, ct })!;
    }

    private static async Task<Dictionary<object, TValue>> LoadColumnCoreAsync<TEntity, TKey, TValue>(
        DbContext context,
        string keyName,
        string columnName,
        HashSet<object> keys,
        bool useAsync,
        CancellationToken ct)
        where TEntity : class
    {
        var result = new Dictionary<object, TValue>();

        // Keys are cast to TKey and split into chunks of 500, one query each, e.g. 1200 keys give
        // queries of 500, 500 and 200.
        foreach (var chunk in keys.Cast<TKey>().Chunk(500))
        {
            // Builds e => e.<keyName> and e => e.<columnName>; Expression.Property throws if the
            // CLR type has no such property.
            var parameter = Expression.Parameter(typeof(TEntity), "e");
            var keyLambda = Expression.Lambda<Func<TEntity, TKey>>(
                Expression.Property(parameter, keyName), parameter);
            var valueLambda = Expression.Lambda<Func<TEntity, TValue>>(
                Expression.Property(parameter, columnName), parameter);

            // Translates to a key IN (chunk) filter with a two-column projection; AsNoTracking
            // keeps the loaded rows out of the change tracker and the pending save, and
            // IgnoreQueryFilters reaches rows hidden by global filters. The query always runs
            // through ToListAsync, and ct is passed only when useAsync is set.
            var rows = await context.Set<TEntity>()
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(Expression.Lambda<Func<TEntity, bool>>(
                    Expression.Call(
                        typeof(Enumerable),
                        nameof(Enumerable.Contains),
                        new[] { typeof(TKey) },
                        Expression.Constant(chunk.ToList()),
                        keyLambda.Body),
                    parameter))
                .Select(Expression.Lambda<Func<TEntity, KeyValueRow<TKey, TValue>>>(
                    Expression.MemberInit(
                        Expression.New(typeof(KeyValueRow<TKey, TValue>)),
                        Expression.Bind(typeof(KeyValueRow<TKey, TValue>).GetProperty(nameof(KeyValueRow<TKey, TValue>.Key))!, keyLambda.Body),
                        Expression.Bind(typeof(KeyValueRow<TKey, TValue>).GetProperty(nameof(KeyValueRow<TKey, TValue>.Value))!, valueLambda.Body)),
                    parameter))
                .ToListAsync(useAsync ? ct : CancellationToken.None);

            foreach (var row in rows)
            {
                // Keys are boxed back to object to match the caller's HashSet<object> lookups; a
                // key value returned twice keeps the last row.
                result[row.Key!] = row.Value;
            }
        }

        return result;
    }
}
