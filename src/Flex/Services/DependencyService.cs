/*
 * Keeps a table of calculation dependency rows in step with the item parent tree, then uses those
 * rows for impact analysis and for display paths. To write, the reference's rows are deleted
 * first, ResolveDependentItemsAsync walks the tree (upward for Parent, breadth-first downward for
 * Child), and CreateDependenciesFromPath gives each item on the path a Generation;
 * RebuildAllDependenciesAsync repeats this for a whole organization after a bulk delete. To
 * analyze a move, rows that point at the item or its descendants are tested with ancestor walks
 * that substitute a proposed parent, while category analysis compares effective property names
 * from the category service. All state lives in the shared database context, each tree step is its
 * own query, and visited sets stop walks from looping on cyclic parent links.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing calculation dependencies and impact analysis
    /// </summary>
    public partial interface IDependencyService
    {
        /// <summary>
        /// Reconstructs the hierarchical path for a multi-generation reference
        /// </summary>
        Task<List<Item>> ReconstructHierarchicalPathAsync(Guid propertyReferenceId);

        /// <summary>
        /// Validates that all intermediate items still exist and haven't moved unexpectedly
        /// </summary>
        Task<bool> ValidatePathIntegrityAsync(Guid propertyReferenceId);

        /// <summary>
        /// Gets calculations that depend on a specific item through a specific generation
        /// </summary>
        Task<List<CalculationDependency>> GetDependenciesByGenerationAsync(int itemId, int generation, PropertyReferenceDirection? direction = null);
    }

    /// <summary>
    /// Every public method that writes saves through the single injected context, so rows it adds
    /// or removes are committed before it returns; the other methods only query.
    /// </summary>
    public class DependencyService : IDependencyService
    {
        /// <summary>
        /// Every method shares this context, and each tree step (one parent lookup or one child
        /// list) is a separate query, so deep or wide hierarchies cost one round trip per visited
        /// item.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<DependencyService> _logger;
        /// <summary>
        /// Only AnalyzeCategoryChangeImpactAsync uses this, to get the effective property names of
        /// a category.
        /// </summary>
        private readonly ICategoryService _categoryService;

        public DependencyService(ApplicationDbContext context, ILogger<DependencyService> logger, ICategoryService categoryService)
        {
            _context = context;
            _logger = logger;
            _categoryService = categoryService;
        }

        /// <summary>
        /// Analyzes the impact of changing an item's parent
        /// </summary>
        public async Task<DependencyImpactAnalysis> AnalyzeParentChangeImpactAsync(int itemId, int? newParentId)
        {
            // The analysis is filled in step by step; any exception is logged and rethrown, so
            // callers never receive a partial analysis.
            var analysis = new DependencyImpactAnalysis();

            try
            {
                // Get all descendant items
                var descendants = await GetAllDescendantsAsync(itemId);
                // The moved item is added to its own descendants because rows that reference it
                // are affected just as much as rows that reference anything below it.
                var allAffectedItems = descendants.Concat(new[] { itemId }).ToList();

                // Find all calculations that reference properties from this item or its descendants
                var affectedDependencies = await _context.CalculationDependencies
                    .Include(cd => cd.PropertyReference)
                        .ThenInclude(pr => pr.PropertyCalculation)
                            .ThenInclude(pc => pc.Property)
                    .Include(cd => cd.DependentItem)
                    .Include(cd => cd.ReferencedItem)
                    .Where(cd => allAffectedItems.Contains(cd.ReferencedItemId))
                    .ToListAsync();

                // This counts rows, not distinct calculations: a Parent or Child reference has one
                // row per item on its path, so one calculation can be counted several times.
                analysis.TotalAffectedCalculations = affectedDependencies.Count;
                // Counts distinct dependent items, e.g. three rows all owned by item 12 count as
                // one affected item.
                analysis.TotalAffectedItems = affectedDependencies.Select(ac => ac.DependentItemId).Distinct().Count();

                // Analyze each affected calculation
                foreach (var dependency in affectedDependencies)
                {
                    // There is one impact per row, so the same calculation can appear more than
                    // once in CalculationImpacts; these reads rely on the Includes in the query
                    // above.
                    var impact = new CalculationImpact
                    {
                        CalculationId = dependency.PropertyReference.PropertyCalculation.Id,
                        ItemName = dependency.DependentItem.Name,
                        PropertyName = dependency.PropertyReference.PropertyCalculation.Property?.PropertyName ?? "",
                        Expression = dependency.PropertyReference.PropertyCalculation.Expression
                    };

                    // Check if the reference would still be valid after moving
                    var willBeValid = await WillReferenceBeValidAfterParentChange(dependency, itemId, newParentId);
                    
                    // For Self, Parent and Child references, only rows whose referenced item is
                    // the moving item can come back invalid; every other such row is reported as
                    // updated.
                    if (willBeValid)
                    {
                        impact.ImpactType = "updated";
                    }
                    else
                    {
                        impact.ImpactType = "broken";
                        // Records the broken link as ItemName.PropertyName; when
                        // ReferencedProperty is null, the part after the dot is empty.
                        impact.BrokenReferences.Add($"{dependency.ReferencedItem.Name}.{dependency.PropertyReference.ReferencedProperty?.PropertyName}");
                    }

                    analysis.CalculationImpacts.Add(impact);
                }

                // A single broken row is enough to flag the whole move as conflicting.
                analysis.HasConflicts = analysis.CalculationImpacts.Any(ci => ci.ImpactType == "broken");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing parent change impact for item {ItemId}", itemId);
                throw;
            }

            return analysis;
        }

        /// <summary>
        /// Analyzes the impact of changing an item's categories
        /// </summary>
        public async Task<DependencyImpactAnalysis> AnalyzeCategoryChangeImpactAsync(int itemId, int? newCategoryId)
        {
            var analysis = new DependencyImpactAnalysis();

            try
            {
                // Properties with their calculations, and the categories, are loaded together so
                // the loop below can check enabled calculations without further queries.
                var item = await _context.Items
                    .Include(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                    .Include(i => i.Categories)
                    .FirstOrDefaultAsync(i => i.Id == itemId);

                // An unknown item yields the fresh, empty analysis rather than an error.
                if (item == null) return analysis;

                // Get current category properties
                var currentCategoryProperties = new List<string>();
                // Names from all current categories are merged; a name shared by two categories
                // appears twice, which does no harm because Except below returns distinct values.
                if (item.Categories?.Any() == true)
                {
                    foreach (var category in item.Categories)
                    {
                        var categoryProperties = await _categoryService.GetEffectivePropertiesAsync(category.Id);
                        currentCategoryProperties.AddRange(categoryProperties.Select(p => p.PropertyName));
                    }
                }

                // Get new category properties
                var newCategoryProperties = new List<string>();
                // With no new category, every current category property counts as lost.
                if (newCategoryId.HasValue)
                {
                    var newProperties = await _categoryService.GetEffectivePropertiesAsync(newCategoryId.Value);
                    newCategoryProperties.AddRange(newProperties.Select(p => p.PropertyName));
                }

                // Find properties that would be lost
                var lostProperties = currentCategoryProperties.Except(newCategoryProperties).ToList();
                
                // Except compares names with ordinary case-sensitive string equality, e.g. current
                // {Width, Height, Width} and new {Height} leave {Width}.
                foreach (var propertyName in lostProperties)
                {
                    // The lost name is matched to the item's own property by name; if names
                    // repeat, the first match wins.
                    var property = item.Properties?.FirstOrDefault(p => p.PropertyName == propertyName);
                    // Only a lost property with at least one enabled calculation is a conflict;
                    // plain data properties, or ones with only disabled calculations, are ignored.
                    if (property?.Calculations?.Any(c => c.IsEnabled) == true)
                    {
                        var conflict = new PropertyConflict
                        {
                            PropertyName = propertyName,
                            HasActiveCalculation = true,
                            ConflictType = "calculation",
                            CurrentValue = property.PropertyValue ?? ""
                        };
                        analysis.PropertyConflicts.Add(conflict);
                    }
                }

                // Conflicts here come only from lost properties that are calculated.
                analysis.HasConflicts = analysis.PropertyConflicts.Any();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing category change impact for item {ItemId}", itemId);
                throw;
            }

            return analysis;
        }

        /// <summary>
        /// Updates dependencies when property references change with multi-generation support
        /// </summary>
        public async Task UpdateDependenciesForPropertyReferenceAsync(CalculationPropertyReference reference)
        {
            // Order matters: old rows are removed and saved before new ones are built, so running
            // this again for the same reference replaces its rows instead of adding a second set.
            // Removal and insertion are two separate saves, so a failure in between leaves the
            // reference with no rows.
            try
            {
                // Remove existing dependencies for this reference
                await RemoveDependenciesForPropertyReferenceAsync(reference.Id);

                // Create new dependencies with hierarchical path tracking
                var dependencies = await ResolveDependentItemsAsync(reference);

                // An empty result leaves the reference with no rows and skips the save. Examples
                // are a missing referenced property, a calculation not on an item property, or a
                // path that was not found.
                if (dependencies.Any())
                {
                    _context.CalculationDependencies.AddRange(dependencies);
                    await _context.SaveChangesAsync();

                    _logger.LogInformation("Updated {Count} dependencies for reference {ReferenceId}", 
                        dependencies.Count, reference.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating dependencies for reference {ReferenceId}", reference.Id);
                throw;
            }
        }

        /// <summary>
        /// Removes dependencies for a deleted property reference
        /// </summary>
        public async Task RemoveDependenciesForPropertyReferenceAsync(Guid referenceId)
        {
            // The rows are loaded first so they can be removed through the change tracker; nothing
            // is saved when none exist.
            var existingDependencies = await _context.CalculationDependencies
                .Where(cd => cd.PropertyReferenceId == referenceId)
                .ToListAsync();

            if (existingDependencies.Any())
            {
                _context.CalculationDependencies.RemoveRange(existingDependencies);
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Gets all calculations that would be affected by changes to an item
        /// </summary>
        public async Task<List<CalculationImpact>> GetAffectedCalculationsAsync(int itemId, bool includeDescendants = true)
        {
            var itemIds = new List<int> { itemId };

            // With includeDescendants false, only rows that reference the item itself are
            // returned.
            if (includeDescendants)
            {
                var descendants = await GetAllDescendantsAsync(itemId);
                itemIds.AddRange(descendants);
            }

            // Unlike the parent-change analysis, this projects inside the query, marks every entry
            // as affected and makes no validity check. Distinct collapses rows whose projected
            // values are identical, such as several path rows of one reference.
            return await _context.CalculationDependencies
                .Include(cd => cd.PropertyReference)
                    .ThenInclude(pr => pr.PropertyCalculation)
                        .ThenInclude(pc => pc.Property)
                .Include(cd => cd.DependentItem)
                .Include(cd => cd.ReferencedItem)
                .Where(cd => itemIds.Contains(cd.ReferencedItemId))
                .Select(cd => new CalculationImpact
                {
                    CalculationId = cd.PropertyReference.PropertyCalculation.Id,
                    ItemName = cd.DependentItem.Name,
                    PropertyName = cd.PropertyReference.PropertyCalculation.Property!.PropertyName,
                    Expression = cd.PropertyReference.PropertyCalculation.Expression,
                    ImpactType = "affected"
                })
                .Distinct()
                .ToListAsync();
        }

        /// <summary>
        /// Rebuilds all dependencies from existing property references
        /// </summary>
        public async Task RebuildAllDependenciesAsync(int organizationId)
        {
            // The bulk delete runs directly in the database, outside the change tracker.
            // IgnoreQueryFilters lets it reach rows a global filter would hide, and rows are
            // chosen by their dependent item's organization.
            try
            {
                // Remove all existing dependencies for the organization
                await _context.CalculationDependencies
                    .IgnoreQueryFilters()
                    .Where(d => d.DependentItem.OrganizationId == organizationId)
                    .ExecuteDeleteAsync();

                // Get all property references in the organization
                var references = await _context.CalculationPropertyReferences
                    .Include(r => r.PropertyCalculation)
                        .ThenInclude(pc => pc.Property)
                    .Where(r => (r.PropertyCalculation.Property != null && 
                               r.PropertyCalculation.Property.Item != null &&
                               r.PropertyCalculation.Property.Item.OrganizationId == organizationId) ||
                               (r.PropertyCalculation.TemplateProperty != null && 
                                r.PropertyCalculation.TemplateProperty.ItemTemplate.OrganizationId == organizationId))
                    .ToListAsync();

                // References whose calculation has no Property with an ItemId are counted in this
                // log line but get no rows from ResolveDependentItemsAsync.
                _logger.LogInformation("Rebuilding dependencies for {Count} property references in organization {OrganizationId}", 
                    references.Count, organizationId);

                // Rebuild dependencies for each reference
                foreach (var reference in references)
                {
                    // Each reference is saved on its own, so an exception stops the loop with the
                    // earlier references already rebuilt.
                    await UpdateDependenciesForPropertyReferenceAsync(reference);
                }

                _logger.LogInformation("Successfully rebuilt all calculation dependencies");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rebuilding all dependencies");
                throw;
            }
        }

        // Private helper methods

        private async Task<List<int>> GetAllDescendantsAsync(int itemId)
        {
            // This is a breadth-first walk down ParentItemId links with one query per dequeued
            // item, and the start item is not part of the result. The Contains check keeps an item
            // from being queued twice if parent links form a cycle.
            var descendants = new List<int>();
            var queue = new Queue<int>();
            queue.Enqueue(itemId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                var children = await _context.Items
                    .Where(i => i.ParentItemId == currentId)
                    .Select(i => i.Id)
                    .ToListAsync();

                foreach (var childId in children)
                {
                    if (!descendants.Contains(childId))
                    {
                        descendants.Add(childId);
                        queue.Enqueue(childId);
                    }
                }
            }

            return descendants;
        }


        private async Task<List<CalculationDependency>> ResolveDependentItemsAsync(CalculationPropertyReference reference)
        {
            var dependencies = new List<CalculationDependency>();

            // Load the referenced property with its item
            var referencedProperty = await _context.ItemProperties
                .Include(p => p.Item)
                .FirstOrDefaultAsync(p => p.Id == reference.ReferencedPropertyId);

            // A missing referenced property, or one whose ItemId is null, gives no rows.
            if (referencedProperty?.ItemId == null)
                return dependencies;

            // Load the calculation with its item context
            var calculation = await _context.PropertyCalculations
                .Include(pc => pc.Property)
                .FirstOrDefaultAsync(pc => pc.Id == reference.PropertyCalculationId);

            // The calculation must sit on a property that belongs to an item; otherwise there are
            // no rows.
            if (calculation?.Property?.ItemId == null)
                return dependencies;

            // sourceItemId becomes DependentItemId on every row, including rows whose referenced
            // item lies further along the path.
            var sourceItemId = calculation.Property.ItemId.Value;
            var referencedItemId = referencedProperty.ItemId.Value;

            // Handle different directions
            switch (reference.Direction)
            {
                // Self gives exactly one row, with generation 1, even when the referenced property
                // is on another item.
                case PropertyReferenceDirection.Self:
                    // Direct reference - single dependency
                    dependencies.Add(new CalculationDependency
                    {
                        Id = Guid.NewGuid(),
                        PropertyReferenceId = reference.Id,
                        DependentItemId = sourceItemId,
                        ReferencedItemId = referencedItemId,
                        Generation = 1
                    });
                    break;

                // The ancestor path starts with the source item itself, so the source gets a row
                // too; an ancestor that is never reached gives an empty path and no rows.
                case PropertyReferenceDirection.Parent:
                    // Find path to ancestor
                    var ancestorPath = await GetPathToAncestor(sourceItemId, referencedItemId);
                    dependencies.AddRange(CreateDependenciesFromPath(
                        reference.Id, 
                        sourceItemId, 
                        ancestorPath, 
                        PropertyReferenceDirection.Parent));
                    break;

                // This is the shortest downward path from the source to the referenced item, with
                // both ends included; generations count down toward the source, e.g. source 1,
                // child 3, grandchild 8 give generations 3, 2, 1.
                case PropertyReferenceDirection.Child:
                    // Find path to descendant
                    var descendantPath = await GetPathToDescendant(sourceItemId, referencedItemId);
                    dependencies.AddRange(CreateDependenciesFromPath(
                        reference.Id, 
                        sourceItemId, 
                        descendantPath, 
                        PropertyReferenceDirection.Child));
                    break;
            }

            // Any other Direction value falls through the switch and returns an empty list.
            return dependencies;
        }

        /// <summary>
        /// Reconstructs the hierarchical path for a multi-generation reference
        /// </summary>
        public async Task<List<Item>> ReconstructHierarchicalPathAsync(Guid propertyReferenceId)
        {
            // For Parent rows, generation 1 is the source item, so the list runs from the
            // calculation's item up to the ancestor. For Child rows, generation 1 is the deepest
            // item, so the list runs from the referenced descendant up to the source. A reference
            // with no rows gives an empty list.
            var dependencies = await _context.CalculationDependencies
                .Include(cd => cd.ReferencedItem)
                .Include(cd => cd.PropertyReference)
                .Where(cd => cd.PropertyReferenceId == propertyReferenceId)
                .OrderBy(cd => cd.Generation)
                .ToListAsync();

            // The order follows each row's Generation.
            return dependencies.Select(d => d.ReferencedItem).ToList();
        }

        /// <summary>
        /// Validates that the hierarchical path references are still valid
        /// </summary>
        public async Task<bool> ValidatePathIntegrityAsync(Guid propertyReferenceId)
        {
            // Rows are ordered by Generation so that index i can be compared with generation i +
            // 1.
            var dependencies = await _context.CalculationDependencies
                .Include(cd => cd.PropertyReference)
                .Where(cd => cd.PropertyReferenceId == propertyReferenceId)
                .OrderBy(cd => cd.Generation)
                .ToListAsync();

            // A reference with no rows, including one that was never resolved, is treated as
            // intact.
            if (!dependencies.Any()) return true;

            // Verify generation sequence is unbroken
            for (int i = 0; i < dependencies.Count; i++)
            {
                // Generations must be exactly 1 to n with no gaps or repeats, e.g. 1, 2, 4 fails
                // at index 2 and 1, 1 fails at index 1.
                if (dependencies[i].Generation != i + 1)
                {
                    _logger.LogWarning("Generation sequence broken for reference {ReferenceId} at generation {Generation}", 
                        propertyReferenceId, dependencies[i].Generation);
                    return false;
                }
            }

            // Verify direction consistency
            var direction = dependencies.First().PropertyReference.Direction;
            for (int i = 0; i < dependencies.Count; i++)
            {
                // Parent paths are numbered upward from index 0 and Child paths downward from the
                // last index, the same way CreateDependenciesFromPath numbers them; with three
                // Child rows, index 0 checks the row at position 2 against generation 3.
                var expectedGeneration = direction == PropertyReferenceDirection.Parent ? i + 1 : dependencies.Count - i;
                var pathRow = direction == PropertyReferenceDirection.Parent ? dependencies[i] : dependencies[dependencies.Count - 1 - i];
                if (pathRow.Generation != expectedGeneration)
                {
                    _logger.LogWarning("Generation mismatch for reference {ReferenceId} at index {Index}", 
                        propertyReferenceId, i);
                    return false;
                }
            }

            // Verify IsDirectReference flags
            var expectedDirectCount = dependencies.Count;
            // Compares the reference's own stored Generation with the number of rows, e.g. a
            // reference that records 3 must have exactly three rows; the where clause means every
            // row shares this one reference.
            if (dependencies.Last().PropertyReference.Generation != expectedDirectCount)
            {
                _logger.LogWarning("Direct reference flag mismatch for reference {ReferenceId}", propertyReferenceId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets dependencies for a specific item and generation
        /// </summary>
        public async Task<List<CalculationDependency>> GetDependenciesByGenerationAsync(
            int itemId, 
            int generation, 
            PropertyReferenceDirection? direction = null)
        {
            // Both filters apply together, so only rows owned by itemId at that exact generation
            // match. For rows built by CreateDependenciesFromPath, generation 1 is the dependent
            // item itself under Parent and the referenced descendant under Child.
            var query = _context.CalculationDependencies
                .Include(cd => cd.PropertyReference)
                .Include(cd => cd.DependentItem)
                .Include(cd => cd.ReferencedItem)
                .Where(cd => cd.DependentItemId == itemId && cd.Generation == generation);

            // A null direction keeps rows of every direction, Self included.
            if (direction.HasValue)
            {
                query = query.Where(cd => cd.PropertyReference.Direction == direction.Value);
            }

            return await query.ToListAsync();
        }

        /// <summary>
        /// Creates dependencies from a hierarchical path
        /// </summary>
        private List<CalculationDependency> CreateDependenciesFromPath(
            Guid propertyReferenceId,
            int dependentItemId,
            List<int> path,
            PropertyReferenceDirection direction)
        {
            var dependencies = new List<CalculationDependency>();
            
            // An empty path means the target was not reached, so no rows are created.
            if (!path.Any()) return dependencies;

            for (int i = 0; i < path.Count; i++)
            {
                var referencedItemId = path[i];
                // Parent numbers from the start of the path and Child from its end, so for the
                // path [10, 5, 2] Parent gives 1, 2, 3 and Child gives 3, 2, 1. Parent rows thus
                // put generation 1 on the source, and Child rows put it on the target.
                var generation = direction == PropertyReferenceDirection.Parent ? i + 1 : path.Count - i;

                // Each row gets a fresh Guid and shares the dependent item and reference with its
                // siblings.
                dependencies.Add(new CalculationDependency
                {
                    Id = Guid.NewGuid(),
                    PropertyReferenceId = propertyReferenceId,
                    DependentItemId = dependentItemId,
                    ReferencedItemId = referencedItemId,
                    Generation = generation
                });
            }

            return dependencies;
        }

        /// <summary>
        /// Gets the path from an item to its ancestor
        /// </summary>
        private async Task<List<int>> GetPathToAncestor(int fromItemId, int toItemId)
        {
            var path = new List<int>();
            var currentItemId = fromItemId;
            var visited = new HashSet<int>();

            // Each item is added to the path before it is tested, so a found path begins with
            // fromItemId and ends with toItemId, and equal ids give a one-item path. The walk
            // stops at id 0, at a repeated id, or when no parent is found.
            while (currentItemId != 0 && !visited.Contains(currentItemId))
            {
                visited.Add(currentItemId);
                path.Add(currentItemId);

                if (currentItemId == toItemId)
                {
                    return path;
                }

                // FirstOrDefaultAsync yields null both for a root item and for an id with no row,
                // and either case ends the walk.
                var parentId = await _context.Items
                    .Where(i => i.Id == currentItemId)
                    .Select(i => i.ParentItemId)
                    .FirstOrDefaultAsync();

                if (!parentId.HasValue) break;
                currentItemId = parentId.Value;
            }

            return toItemId == currentItemId ? path : new List<int>();
        }

        /// <summary>
        /// Gets the path from an item to its descendant
        /// </summary>
        private async Task<List<int>> GetPathToDescendant(int fromItemId, int toItemId)
        {
            // Because the search is breadth-first, the first time the target is dequeued its path
            // has the fewest edges; each queue entry carries its own copy of the path, with both
            // ends included.
            var queue = new Queue<(int itemId, List<int> path)>();
            var visited = new HashSet<int>();
            
            queue.Enqueue((fromItemId, new List<int> { fromItemId }));

            while (queue.Count > 0)
            {
                var (currentId, currentPath) = queue.Dequeue();
                
                // An item can be queued more than once before it is first dequeued; the later
                // copies are skipped here.
                if (visited.Contains(currentId)) continue;
                visited.Add(currentId);

                if (currentId == toItemId)
                {
                    return currentPath;
                }

                // An unknown fromItemId has no children, so the result is empty unless fromItemId
                // equals toItemId.
                var children = await _context.Items
                    .Where(i => i.ParentItemId == currentId)
                    .Select(i => i.Id)
                    .ToListAsync();

                foreach (var childId in children)
                {
                    if (!visited.Contains(childId))
                    {
                        var newPath = new List<int>(currentPath) { childId };
                        queue.Enqueue((childId, newPath));
                    }
                }
            }

            return new List<int>(); // No path found
        }

        /// <summary>
        /// Self references always stay valid, Parent and Child are checked by the helpers below,
        /// and any other direction is reported invalid.
        /// </summary>
        private async Task<bool> WillReferenceBeValidAfterParentChange(CalculationDependency dependency, int movingItemId, int? newParentId)
        {
            var reference = dependency.PropertyReference;

            if (reference.Direction == PropertyReferenceDirection.Self)
                return true;

            if (reference.Direction == PropertyReferenceDirection.Parent)
            {
                // Check if the referenced item would still be an ancestor
                return await WillParentReferenceBeValidAsync(dependency, movingItemId, newParentId);
            }

            if (reference.Direction == PropertyReferenceDirection.Child)
            {
                // Check if the referenced item would still be a descendant
                return await WillChildReferenceBeValidAsync(dependency, movingItemId, newParentId);
            }

            return false;
        }

        private async Task<bool> WillParentReferenceBeValidAsync(CalculationDependency dependency, int movingItemId, int? newParentId)
        {
            // If the moving item is the one being referenced as parent, check if it would still be an ancestor
            if (dependency.ReferencedItemId == movingItemId)
            {
                // The walk starts at the dependent item, takes its loaded ParentItemId as the
                // first step, and succeeds when the moving item is met; DependentItem must
                // therefore be loaded on the row.
                return await WillBeAncestorAsync(movingItemId, dependency.DependentItemId, dependency.DependentItem.ParentItemId);
            }
            
            // Otherwise, the reference is still valid as long as the hierarchy relationship is maintained
            return true;
        }

        private async Task<bool> WillChildReferenceBeValidAsync(CalculationDependency dependency, int movingItemId, int? newParentId)
        {
            // If the moving item is the one being referenced as child, check if it would still be a descendant
            if (dependency.ReferencedItemId == movingItemId)
            {
                // The walk starts at the moving item, takes newParentId as its parent, and
                // succeeds on meeting the dependent item. Example: dependent 1, moving 7, new
                // parent 4 whose parent is 1 gives 7 → 4 → 1 and true. A null newParentId stops at
                // 7 and gives false, unless the dependent item is 7 itself.
                return await WillBeAncestorAsync(dependency.DependentItemId, movingItemId, newParentId);
            }
            
            // Otherwise, the reference is still valid
            return true;
        }

        /// <summary>
        /// Walks the parent chain upward from descendantId, taking newParentId as the parent of
        /// descendantId, and reports whether potentialAncestorId is met. An item counts as its own ancestor.
        /// </summary>
        private async Task<bool> WillBeAncestorAsync(int potentialAncestorId, int descendantId, int? newParentId)
        {
            var currentId = descendantId;
            var visited = new HashSet<int>();

            // Id 0 and revisited ids end the walk, so a cyclic parent chain gives false instead of
            // looping.
            while (currentId != 0 && !visited.Contains(currentId))
            {
                visited.Add(currentId);

                if (currentId == potentialAncestorId)
                    return true;

                // Only the first step uses the proposed parent; later steps read stored parents,
                // and a missing item or a root gives null and ends the walk.
                var parentId = currentId == descendantId
                    ? newParentId
                    : await _context.Items
                        .Where(i => i.Id == currentId)
                        .Select(i => i.ParentItemId)
                        .FirstOrDefaultAsync();

                if (!parentId.HasValue)
                    break;

                currentId = parentId.Value;
            }

            return false;
        }
        /// <summary>
        /// Builds the hierarchy path string for a property reference
        /// </summary>
        public async Task<string> GetHierarchyPathForPropertyReferenceAsync(CalculationPropertyReference reference)
        {
            // ReferencedProperty must already be loaded on the reference; every fallback below
            // returns its item's name.
            var referencedProperty = reference.ReferencedProperty;

            try
            {
                // Self needs no walk: the label is just the referenced item's name.
                if (reference.Direction == PropertyReferenceDirection.Self)
                {
                    return referencedProperty.Item?.Name ?? "Unknown Item";
                }

                // The calculation's property and item are loaded to find where the walk starts.
                var calculation = await _context.PropertyCalculations
                    .Include(pc => pc.Property)
                        .ThenInclude(p => p!.Item)
                    .FirstOrDefaultAsync(pc => pc.Id == reference.PropertyCalculationId);

                // A calculation without a property that has an item falls back to the target name.
                if (calculation?.Property?.Item == null)
                {
                    return referencedProperty.Item?.Name ?? "Unknown Item";
                }

                var currentItem = calculation.Property.Item;
                var targetItem = referencedProperty.Item;

                if (targetItem == null) return "Unknown Item";

                // Any direction other than Parent or Child shows only the target name.
                return reference.Direction switch
                {
                    PropertyReferenceDirection.Parent => await BuildParentHierarchyPathAsync(currentItem.Id, targetItem.Id),
                    PropertyReferenceDirection.Child => await BuildChildHierarchyPathAsync(currentItem.Id, targetItem.Id),
                    _ => targetItem.Name
                };
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, returning the plain target name, whereas
                // the analysis methods rethrow.
                _logger.LogError(ex, "Error building hierarchy path for property reference {ReferenceId}", reference.Id);
                return referencedProperty.Item?.Name ?? "Unknown Item";
            }
        }

        /// <summary>
        /// Builds a hierarchy path going up the parent chain
        /// </summary>
        public async Task<string> BuildParentHierarchyPathAsync(int fromItemId, int toItemId)
        {
            var pathItems = new List<string>();
            var currentItemId = fromItemId;
            var visited = new HashSet<int>();

            // Walks up one query per item, collecting the names of every item after the start up
            // to and including the target, then reverses them so the topmost comes first. Example:
            // Bolt (10) under Panel (5) under Cabinet (2), with target 2, collects Panel, Cabinet
            // and returns Cabinet → Panel.
            while (currentItemId != 0 && !visited.Contains(currentItemId))
            {
                visited.Add(currentItemId);
                
                var currentItem = await _context.Items
                    .FirstOrDefaultAsync(i => i.Id == currentItemId);
                
                // A missing item ends the walk and keeps what was collected so far.
                if (currentItem == null) break;

                if (currentItemId != fromItemId) // Don't include the starting item
                {
                    pathItems.Add(currentItem.Name);
                }

                // If the target is never met, the names up to the root are still joined and
                // returned.
                if (currentItemId == toItemId)
                {
                    break; // Reached target
                }

                if (!currentItem.ParentItemId.HasValue)
                    break;

                currentItemId = currentItem.ParentItemId.Value;
            }

            if (pathItems.Any())
            {
                pathItems.Reverse(); // Reverse to show from parent to child
                return string.Join(" → ", pathItems);
            }

            // Fallback - just return the target item name
            var targetItem = await _context.Items.FirstOrDefaultAsync(i => i.Id == toItemId);
            // This is reached when nothing was collected, e.g. fromItemId equals toItemId, the
            // start has no parent, or the start does not exist.
            return targetItem?.Name ?? "Unknown Item";
        }

        /// <summary>
        /// Builds a hierarchy path going down to children
        /// </summary>
        public async Task<string> BuildChildHierarchyPathAsync(int fromItemId, int toItemId)
        {
            // Find path from fromItem down to toItem
            var queue = new Queue<(int itemId, List<string> path)>();
            // Both ends are loaded up front: the target's name closes the path and also serves as
            // the fallback text.
            var visited = new HashSet<int>();
            
            // Get the starting item
            var startItem = await _context.Items
                .FirstOrDefaultAsync(i => i.Id == fromItemId);
            
            var targetItem = await _context.Items
                .FirstOrDefaultAsync(i => i.Id == toItemId);

            // A missing start item skips the search entirely.
            if (startItem == null)
            {
                return targetItem?.Name ?? "Unknown Item";
            }

            // Each entry's list holds the names of items strictly between the start and that
            // entry, and the target's name is added when it is reached. Example: start 1, its
            // child Shelf (3), and Shelf's child Box (8) as target gives (3, []), then (8,
            // [Shelf]), and returns Shelf → Box.
            queue.Enqueue((fromItemId, new List<string>()));

            while (queue.Count > 0)
            {
                var (currentId, currentPath) = queue.Dequeue();
                
                if (visited.Contains(currentId)) continue;
                visited.Add(currentId);

                if (currentId == toItemId)
                {
                    // When fromItemId equals toItemId, the list is still empty, so only the target
                    // name is returned.
                    var finalPath = new List<string>(currentPath) { targetItem.Name };
                    return string.Join(" → ", finalPath);
                }

                var children = await _context.Items
                    .Where(i => i.ParentItemId == currentId)
                    .ToListAsync();

                foreach (var child in children)
                {
                    if (!visited.Contains(child.Id))
                    {
                        var newPath = new List<string>(currentPath);
                        // The current item is reloaded for each child it enqueues, so an item with
                        // k children costs k extra lookups for the same name.
                        if (currentId != fromItemId) // Don't include the starting item
                        {
                            var currentItem = await _context.Items
                                .FirstOrDefaultAsync(i => i.Id == currentId);
                            if (currentItem != null)
                            {
                                newPath.Add(currentItem.Name);
                            }
                        }
                        
                        queue.Enqueue((child.Id, newPath));
                    }
                }
            }

            // Fallback - just return the target item name
            return targetItem?.Name ?? "Unknown Item";
        }
    }
}
