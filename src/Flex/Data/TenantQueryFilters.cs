/*
 * Installs Entity Framework Core global query filters that limit each root entity type to the
 * current organization, given a nullable tenant-id expression. Apply walks the model's entity
 * types and skips derived, owned, shared-type and exempt ones. For each remaining type it asks one
 * memoizing Builder for an organization predicate: either the type's own OrganizationId, or a path
 * through dependent-side navigations to a type that has one, at most MaxDepth hops away. That
 * predicate is OR-ed with "tenant is null", AND-ed after any filter already on the type, and the
 * outcome is logged on the first call only. ForOrganization reuses the same derivation with a
 * constant organization id and returns the predicates instead of installing them.
 */
using System.Linq.Expressions;
using System.Reflection;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Serilog;

namespace Flex.Data;

internal static class TenantQueryFilters
{
    /// <summary>
    /// Limit on navigation hops from an entity to a type with its own OrganizationId. A direct
    /// property has depth 0 and each hop adds 1, so a candidate whose inner predicate already has
    /// depth 4 would reach 5 and is dropped in DeriveCore.
    /// </summary>
    public const int MaxDepth = 4;
    /// <summary>
    /// A property with this name counts only when its CLR type is int or int?; any other type makes
    /// DeriveCore fall through to navigation paths.
    /// </summary>
    public const string OrganizationIdPropertyName = "OrganizationId";

    /// <summary>
    /// Static, so once the first LogOnce call sets it, later Apply calls in the same process build
    /// filters but log nothing.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// Types that never get a tenant filter. DeriveCore also returns null for them, so no other
    /// entity can reach an organization through a navigation to one of these.
    /// </summary>
    private static readonly HashSet<Type> ExemptTypes =
    [
        typeof(Organization),
        typeof(SystemSetting),
        typeof(LocalAuthToken),
        typeof(PendingFkResolution),
        typeof(SyncDeletionLog),
        typeof(SubUnitConfig),
    ];

    /// <summary>
    /// Navigation targets DeriveCore never follows when searching for an organization path. This
    /// only affects paths through them; ApplicationUser is not in ExemptTypes, so it can still
    /// receive a filter of its own.
    /// </summary>
    private static readonly HashSet<Type> ExcludedPrincipals =
    [
        typeof(ApplicationUser),
        typeof(Organization),
    ];

    /// <summary>
    /// Maps a type to a bool property that makes a row visible to every tenant when true.
    /// DirectPredicate ignores the entry if the property is missing or is not bool.
    /// </summary>
    private static readonly Dictionary<Type, string> SharedRowFlags = new()
    {
        [typeof(LocationType)] = nameof(LocationType.IsSystemType),
    };

    /// <summary>
    /// Explicit owner navigations for dependent types. When a type lists several, their path
    /// predicates are OR-ed, so a row is visible if any listed owner belongs to the tenant. A name
    /// that is not a derivable candidate only produces a warning and is dropped.
    /// </summary>
    private static readonly Dictionary<Type, string[]> OwnerNavigations = new()
    {
        [typeof(ItemProperty)] = [nameof(ItemProperty.Item), nameof(ItemProperty.BundleTemplateItem), nameof(ItemProperty.KitItem)],
        [typeof(PropertyCalculation)] = [nameof(PropertyCalculation.Property), nameof(PropertyCalculation.TemplateProperty)],
        [typeof(CalculationPropertyReference)] = [nameof(CalculationPropertyReference.PropertyCalculation)],
        [typeof(CalculationDependency)] = [nameof(CalculationDependency.DependentItem)],
        [typeof(ItemTemplateSimilarity)] = [nameof(ItemTemplateSimilarity.ItemTemplate)],
        [typeof(TransferWaypoint)] = [nameof(TransferWaypoint.Transfer)],
        [typeof(TransferTemplateWaypoint)] = [nameof(TransferTemplateWaypoint.TransferTemplate)],
        [typeof(TransferApproval)] = [nameof(TransferApproval.Transfer)],
        [typeof(LocationTransferItem)] = [nameof(LocationTransferItem.Transfer)],
        [typeof(SalesOrderTransfer)] = [nameof(SalesOrderTransfer.SalesOrder)],
        [typeof(SalesOrderSourceLocation)] = [nameof(SalesOrderSourceLocation.SalesOrder)],
        [typeof(SalesOrderShipment)] = [nameof(SalesOrderShipment.SalesOrder)],
        [typeof(SalesOrderItem)] = [nameof(SalesOrderItem.SalesOrder)],
        [typeof(ReceivedItem)] = [nameof(ReceivedItem.ReceivingSession)],
        [typeof(PurchaseOrderItem)] = [nameof(PurchaseOrderItem.PurchaseOrder)],
        [typeof(PriceTierGroupMember)] = [nameof(PriceTierGroupMember.PriceTierGroup)],
        [typeof(JobItemModifierSelection)] = [nameof(JobItemModifierSelection.JobItem)],
        [typeof(TemplateBuilderPropertyOptionCategory)] = [nameof(TemplateBuilderPropertyOptionCategory.TemplateBuilderPropertyOption)],
        [typeof(TemplateBuilderGlobalCategory)] = [nameof(TemplateBuilderGlobalCategory.TemplateBuilder)],
        [typeof(ItemCategoryAssignment)] = [nameof(ItemCategoryAssignment.Item)],
        [typeof(ItemTemplateCategoryAssignment)] = [nameof(ItemTemplateCategoryAssignment.ItemTemplate)],
        [typeof(JobEstimatePreInspection)] = [nameof(JobEstimatePreInspection.Job)],
        [typeof(JobEstimatePreInspectionItem)] = [nameof(JobEstimatePreInspectionItem.JobInspection)],
        [typeof(JobEstimatePreInspectionSnapshot)] = [nameof(JobEstimatePreInspectionSnapshot.JobInspection)],
        [typeof(EstimatePreInspectionTemplateItem)] = [nameof(EstimatePreInspectionTemplateItem.Section)],
        [typeof(TaskTemplateItem)] = [nameof(TaskTemplateItem.TaskTemplate)],
        [typeof(TaskTemplateLaborRate)] = [nameof(TaskTemplateLaborRate.TaskTemplate)],
        [typeof(BundleTemplateItem)] = [nameof(BundleTemplateItem.BundleTemplate)],
        [typeof(KitItem)] = [nameof(KitItem.Kit)],
        [typeof(JobItem)] = [nameof(JobItem.Job)],
        [typeof(LaborItem)] = [nameof(LaborItem.Job)],
        [typeof(CustomCharge)] = [nameof(CustomCharge.Job)],
        [typeof(JobEstimateOptionMaterial)] = [nameof(JobEstimateOptionMaterial.EstimateOption)],
        [typeof(JobEstimateOptionLabor)] = [nameof(JobEstimateOptionLabor.EstimateOption)],
        [typeof(ItemChangeLog)] = [nameof(ItemChangeLog.Item)],
        [typeof(ActionHistoryEntry)] = [nameof(ActionHistoryEntry.Item)],
        [typeof(NotificationDismissal)] = [nameof(NotificationDismissal.Notification)],
    };

    /// <summary>
    /// Deferred predicate for one entity type. Build takes the expression standing for the entity
    /// (a lambda parameter or a navigation access) and returns a bool expression. Describe does the
    /// same on a text path, writing the tenant as "t". Depth counts hops to the direct
    /// OrganizationId.
    /// </summary>
    sealed class OrgPredicate
    {
        public required Func<Expression, Expression> Build { get; init; }
        public required Func<string, string> Describe { get; init; }
        public required int Depth { get; init; }
    }

    /// <summary>
    /// tenantId must be an int? expression. Every installed filter has the form t == null ||
    /// predicate, so a null tenant value at query time lets all rows through.
    /// </summary>
    public static void Apply(ModelBuilder modelBuilder, Expression tenantId)
    {
        if (tenantId.Type != typeof(int?))
        {
            throw new ArgumentException("Tenant expression must be of type int?", nameof(tenantId));
        }

        // One Builder per call, so memoized predicates and warnings belong to this model only.
        var builder = new Builder(tenantId);
        var filtered = new List<string>();
        var exempt = new List<string>();
        var notDerived = new List<string>();
        var skipped = new List<string>();

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var name = entityType.DisplayName();
            // Derived types are checked first; the skip text records that the root type's filter
            // covers them. Owned types follow their owner, and shared-type join entities rely on
            // the filters of both endpoints.
            if (entityType.BaseType is not null)
            {
                skipped.Add(name + " (derived type — root filter applies)");
            }
            else if (entityType.IsOwned())
            {
                skipped.Add(name + " (owned — owner filter applies)");
            }
            else if (entityType.HasSharedClrType)
            {
                skipped.Add(name + " (shared-type join entity — endpoints are filtered)");
            }
            else if (IsExempt(entityType))
            {
                exempt.Add(name);
            }
            else
            {
                // A null result means no organization path was found. The type stays unfiltered
                // and is reported as a warning by LogOnce.
                var predicate = builder.Derive(entityType);
                if (predicate is null)
                {
                    notDerived.Add(name);
                }
                else
                {
                    var parameter = Expression.Parameter(entityType.ClrType, "e");
                    // TenantIsNull comes first, so a null tenant short-circuits before any
                    // navigation is evaluated.
                    var tenantCondition = Expression.OrElse(builder.TenantIsNull, predicate.Build(parameter));

                    // An entity type holds a single query filter, so an existing one is merged
                    // instead of overwritten. Its parameter is swapped for the new one so both
                    // bodies share one lambda, and the existing condition stays on the left of the
                    // AND.
                    var existing = entityType.GetQueryFilter();
                    if (existing is not null)
                    {
                        tenantCondition = Expression.AndAlso(
                            new ParameterReplacer(existing.Parameters[0], parameter).Visit(existing.Body)!,
                            tenantCondition);
                    }

                    entityType.SetQueryFilter(Expression.Lambda(tenantCondition, parameter));
                    // Readable form for the log, using "e" as the root and "t" as the tenant.
                    var rendered = predicate.Describe("e");
                    filtered.Add(existing is not null
                        ? $"{name}: ({Render(existing)}) && (t == null || {rendered})"
                        : name + ": t == null || " + rendered);
                }
            }
        }

        LogOnce(filtered, exempt, notDerived, skipped, builder.Warnings);
    }

    /// <summary>
    /// The same organization paths as <see cref="Apply"/>, fixed to one organization: each root entity type the tenant
    /// filter scopes, with its predicate and a readable form of it. Exempt and underivable types are left out.
    /// </summary>
    public static Dictionary<IEntityType, (LambdaExpression, string)> ForOrganization(IEnumerable<IEntityType> entityTypes, int organizationId)
    {
        // The tenant is a constant here, so TenantIsNull is never used and the predicates compare
        // directly with organizationId.
        var builder = new Builder(Expression.Constant(organizationId, typeof(int?)));
        var result = new Dictionary<IEntityType, (LambdaExpression, string)>();
        foreach (var entityType in entityTypes)
        {
            // Same skip rules as Apply, without recording reasons.
            if (entityType.BaseType is not null || entityType.IsOwned() || entityType.HasSharedClrType || IsExempt(entityType))
            {
                continue;
            }
            var predicate = builder.Derive(entityType);
            if (predicate is not null)
            {
                var parameter = Expression.Parameter(entityType.ClrType, "e");
                // Only the readable text changes: "e.OrganizationId == t" becomes
                // "e.OrganizationId == org". "== null" parts are untouched because they never
                // contain "== t".
                result[entityType] = (Expression.Lambda(predicate.Build(parameter), parameter), predicate.Describe("e").Replace("== t", "== org"));
            }
        }
        return result;
    }

    /// <summary>
    /// A type is exempt if it is listed in ExemptTypes, or if its CLR type (or its generic
    /// definition) sits in the ASP.NET Core Identity namespace that holds IdentityRole.
    /// </summary>
    private static bool IsExempt(IReadOnlyEntityType entityType)
    {
        var clrType = entityType.ClrType;

        if (ExemptTypes.Contains(clrType))
        {
            return true;
        }

        if (clrType.Namespace == typeof(Microsoft.AspNetCore.Identity.IdentityRole).Namespace)
        {
            return true;
        }

        if (clrType.IsGenericType
            && clrType.GetGenericTypeDefinition().Namespace == typeof(Microsoft.AspNetCore.Identity.IdentityRole).Namespace)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefers the CLR property, then the backing field. A shadow property falls back to
    /// EF.Property&lt;T&gt;(root, name), which EF translates to the column even though no CLR
    /// member exists.
    /// </summary>
    static Expression PropertyAccess(Expression root, IReadOnlyProperty property)
    {
        if (property.PropertyInfo is not null)
        {
            return Expression.Property(root, property.PropertyInfo);
        }

        if (property.FieldInfo is not null)
        {
            return Expression.Field(root, property.FieldInfo);
        }

        var efPropertyMethod = typeof(EF).GetMethod(nameof(EF.Property), BindingFlags.Public | BindingFlags.Static)!
            .MakeGenericMethod(property.ClrType);
        return Expression.Call(efPropertyMethod, root, Expression.Constant(property.Name));
    }

    /// <summary>
    /// Same fallback order as PropertyAccess, applied to a navigation; EF.Property is closed over
    /// the navigation's CLR type.
    /// </summary>
    static Expression NavigationAccess(Expression root, IReadOnlyNavigation navigation)
    {
        var member = navigation.PropertyInfo as MemberInfo ?? navigation.FieldInfo;
        if (member is not null)
        {
            return Expression.MakeMemberAccess(root, member);
        }

        var efPropertyMethod = typeof(EF).GetMethod(nameof(EF.Property), BindingFlags.Public | BindingFlags.Static)!
            .MakeGenericMethod(navigation.ClrType);
        return Expression.Call(efPropertyMethod, root, Expression.Constant(navigation.Name));
    }

    /// <summary>
    /// Renames the existing filter's parameter to "e" so the logged text lines up with the rendered
    /// tenant predicate beside it.
    /// </summary>
    static string Render(LambdaExpression existing)
    {
        var renamed = new ParameterReplacer(existing.Parameters[0], Expression.Parameter(existing.Parameters[0].Type, "e"))
            .Visit(existing.Body)!;
        return renamed.ToString();
    }

    /// <summary>
    /// Logs a summary count first, then each filter, the exempt names, the skipped types, Builder
    /// warnings, and finally one warning per unfiltered type.
    /// </summary>
    private static void LogOnce(
        List<string> filtered,
        List<string> exempt,
        List<string> notDerived,
        List<string> skipped,
        IReadOnlyList<string> warnings)
    {
        if (_logged)
        {
            return;
        }
        _logged = true;

        Log.Information("Tenant scoping: {Filtered} entities filtered, {Exempt} exempt, {NotDerived} not derivable, {Skipped} skipped (t = CurrentTenantId)",
            filtered.Count, exempt.Count, notDerived.Count, skipped.Count);
        foreach (var line in filtered)
        {
            Log.Information("Tenant filter {Filter}", line);
        }
        Log.Information("Tenant scoping exempt: {Exempt}", string.Join(", ", exempt));
        foreach (var line in skipped)
        {
            Log.Information("Tenant scoping skipped: {Skipped}", line);
        }
        foreach (var line in warnings)
        {
            Log.Warning("Tenant scoping: {Warning}", line);
        }
        foreach (var entityName in notDerived)
        {
            Log.Warning("Tenant scoping: could NOT derive an organization for {Entity} — it is UNFILTERED", entityName);
        }
    }

    /// <summary>
    /// Derives organization predicates recursively through navigations. It memoizes finished
    /// results and tracks types that are still being derived, so cyclic navigation graphs
    /// terminate.
    /// </summary>
    private sealed class Builder
    {
        private readonly Expression _tenant;
        private readonly Expression _tenantIsNull;
        private readonly Dictionary<IReadOnlyEntityType, OrgPredicate?> _memo = new();
        private readonly HashSet<IReadOnlyEntityType> _inProgress = new();
        private int _cycleCuts;
        private readonly List<string> _warnings = new();

        public Builder(Expression tenant)
        {
            _tenant = tenant;
            _tenantIsNull = Expression.Equal(tenant, Expression.Constant(null, typeof(int?)));
        }

        public Expression TenantIsNull => _tenantIsNull;
        public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// Returns the memoized result if there is one. Reaching a type that is already in progress
        /// counts as a cycle cut and returns null without caching it. Example: deriving A visits B,
        /// and B visits A again; that inner A returns null, and B's result is not cached because a
        /// cut happened below it.
        /// </summary>
        public OrgPredicate? Derive(IReadOnlyEntityType entityType)
        {
            if (_memo.TryGetValue(entityType, out var cached))
            {
                return cached;
            }

            // A null from an in-progress type is a cycle cut, NOT a memoized answer.
            if (!_inProgress.Add(entityType))
            {
                _cycleCuts++;
                return null;
            }

            try
            {
                var cutsBefore = _cycleCuts;
                var result = DeriveCore(entityType);
                // A result is cached only if no cut happened during its derivation, since a cut
                // may have hidden a path. The outermost call (the only type in progress) is cached
                // regardless; in the A, B, A example, A is cached but B is not.
                if (_cycleCuts == cutsBefore || _inProgress.Count == 1)
                {
                    _memo[entityType] = result;
                }
                return result;
            }
            finally
            {
                // Removing the type in finally keeps the in-progress set correct even if
                // derivation throws.
                _inProgress.Remove(entityType);
            }
        }

        /// <summary>
        /// Exempt types yield null. A valid direct OrganizationId wins outright; otherwise the type
        /// looks for candidates through its navigations.
        /// </summary>
        private OrgPredicate? DeriveCore(IReadOnlyEntityType entityType)
        {
            if (ExemptTypes.Contains(entityType.ClrType))
            {
                return null;
            }

            var direct = entityType.FindProperty(OrganizationIdPropertyName);
            if (direct is not null && direct.ClrType is { } t && (t == typeof(int) || t == typeof(int?)))
            {
                return DirectPredicate(entityType, direct);
            }

            var candidates = new List<(IReadOnlyNavigation nav, OrgPredicate inner)>();
            foreach (var nav in entityType.GetNavigations())
            {
                // Only navigations on the dependent side are followed, toward the principal of a
                // foreign key this type holds. Self-references and excluded principals are
                // skipped.
                if (!nav.IsOnDependent || ReferenceEquals(nav.TargetEntityType, entityType)
                    || ExcludedPrincipals.Contains(nav.TargetEntityType.ClrType))
                {
                    continue;
                }
                var inner = Derive(nav.TargetEntityType);
                // A candidate is kept only if its target is derivable and the path stays within
                // MaxDepth.
                if (inner is not null && inner.Depth + 1 <= MaxDepth)
                {
                    candidates.Add((nav, inner));
                }
            }
            if (candidates.Count == 0)
            {
                return null;
            }

            List<(IReadOnlyNavigation nav, OrgPredicate inner)> chosen;
            if (OwnerNavigations.TryGetValue(entityType.ClrType, out var configured))
            {
                chosen = [];
                foreach (var name in configured)
                {
                    // FirstOrDefault on a tuple list returns a default tuple whose nav is null,
                    // which is why nav is tested rather than the tuple.
                    var match = candidates.FirstOrDefault(c => c.nav.Name == name);
                    if (match.nav is not null)
                    {
                        chosen.Add(match);
                    }
                    else
                    {
                        _warnings.Add($"{entityType.DisplayName()}: configured owner navigation '{name}' not found or not org-derivable; ignored");
                    }
                }

                if (chosen.Count == 0)
                {
                    _warnings.Add($"{entityType.DisplayName()}: no configured owner navigation usable; falling back to automatic derivation");
                    chosen = ChooseAutomatically(entityType, candidates);
                }
            }
            else
            {
                chosen = ChooseAutomatically(entityType, candidates);
            }

            if (chosen.Count == 0)
            {
                return null;
            }

            // Depth is the deepest chosen path plus one, so types built on top of this one see the
            // worst case against MaxDepth.
            var maxDepth = 1 + chosen.Max(c => c.inner.Depth);
            return new OrgPredicate
            {
                Depth = maxDepth,
                Build = root => chosen.Select(c => PathPredicate(root, c.nav, c.inner)).Aggregate(Expression.OrElse),
                Describe = root => chosen.Count == 1
                    ? DescribePath(root, chosen[0].nav, chosen[0].inner)
                    : string.Join(" || ", chosen.Select(c => "(" + DescribePath(root, c.nav, c.inner) + ")")),
            };
        }

        /// <summary>
        /// Required-foreign-key paths are preferred. Exactly one is taken as is. With several, the
        /// shallowest is used (ties broken by ordinal name) and a warning is added; for example,
        /// required paths X at depth 1 and Y at depth 0 yield Y.
        /// </summary>
        private List<(IReadOnlyNavigation nav, OrgPredicate inner)> ChooseAutomatically(
            IReadOnlyEntityType entityType,
            List<(IReadOnlyNavigation nav, OrgPredicate inner)> candidates)
        {
            var required = candidates.Where(c => c.nav.ForeignKey.IsRequired).OrderBy(c => c.inner.Depth).ThenBy(c => c.nav.Name, StringComparer.Ordinal).ToList();
            if (required.Count == 1)
            {
                return required;
            }

            if (required.Count > 1)
            {
                _warnings.Add($"{entityType.DisplayName()}: several required org paths ({string.Join(", ", required.Select(c => c.nav.Name))}); " +
                              $"using '{required[0].nav.Name}' — add an OwnerNavigations entry to make this explicit");
                return [required[0]];
            }

            // Reached only when no candidate is required. Every optional path is returned, and the
            // caller ORs them together.
            return candidates.OrderBy(c => c.inner.Depth).ThenBy(c => c.nav.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Builds root.OrganizationId == t. Rows with a null OrganizationId are added as visible to
        /// all tenants when the property is nullable, and a configured shared-row flag is OR-ed in
        /// front.
        /// </summary>
        private OrgPredicate DirectPredicate(IReadOnlyEntityType entityType, IReadOnlyProperty orgProperty)
        {
            var nullable = orgProperty.IsNullable;
            IReadOnlyProperty? flagProperty = null;
            if (SharedRowFlags.TryGetValue(entityType.ClrType, out var flagName))
            {
                flagProperty = entityType.FindProperty(flagName);
                if (flagProperty is not null && flagProperty.ClrType != typeof(bool))
                {
                    flagProperty = null;
                }
            }

            return new OrgPredicate
            {
                Depth = 0,
                Build = root =>
                {
                    var orgAccess = PropertyAccess(root, orgProperty);
                    // An int column is converted to int? because Expression.Equal needs both sides
                    // to have the same type as the tenant expression.
                    Expression equals = Expression.Equal(
                        orgAccess.Type == typeof(int?) ? orgAccess : Expression.Convert(orgAccess, typeof(int?)),
                        _tenant);
                    if (nullable)
                    {
                        equals = Expression.OrElse(Expression.Equal(orgAccess, Expression.Constant(null, typeof(int?))), equals);
                    }
                    if (flagProperty is not null)
                    {
                        equals = Expression.OrElse(PropertyAccess(root, flagProperty), equals);
                    }

                    return equals;
                },
                Describe = root =>
                {
                    // Mirrors Build clause for clause, so the logged text matches the installed
                    // expression.
                    var text = $"{root}.{orgProperty.Name} == t";
                    if (nullable)
                    {
                        text = $"{root}.{orgProperty.Name} == null || " + text;
                    }
                    if (flagProperty is not null)
                    {
                        text = $"{root}.{flagProperty.Name} || " + text;
                    }

                    return text;
                },
            };
        }

        /// <summary>
        /// Applies the inner predicate to the navigation target. An optional foreign key adds a
        /// not-null test first, so rows without that owner fail this path instead of comparing a
        /// missing owner's organization.
        /// </summary>
        private static Expression PathPredicate(Expression root, IReadOnlyNavigation nav, OrgPredicate inner)
        {
            var navAccess = NavigationAccess(root, nav);
            var innerExpression = inner.Build(navAccess);

            if (!nav.ForeignKey.IsRequired)
            {
                return Expression.AndAlso(Expression.NotEqual(navAccess, Expression.Constant(null, navAccess.Type)), innerExpression);
            }

            return innerExpression;
        }

        /// <summary>
        /// Text counterpart of PathPredicate. For example, an optional nav N over a direct target
        /// gives "e.N != null &amp;&amp; e.N.OrganizationId == t".
        /// </summary>
        private static string DescribePath(string root, IReadOnlyNavigation nav, OrgPredicate inner)
        {
            var navPath = $"{root}.{nav.Name}";
            var innerText = inner.Describe(navPath);
            if (!nav.ForeignKey.IsRequired)
            {
                return $"{navPath} != null && {innerText}";
            }

            return innerText;
        }
    }

    /// <summary>
    /// Replaces one specific parameter, matched by reference, with another expression; every other
    /// node is copied through unchanged.
    /// </summary>
    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly Expression _to;

        public ParameterReplacer(ParameterExpression from, Expression to)
        {
            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node) => ReferenceEquals(node, _from) ? _to : base.VisitParameter(node);
    }
}
