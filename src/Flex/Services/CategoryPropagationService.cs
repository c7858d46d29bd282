/*
 * Recomputes which categories are linked to item templates and to items. A template's set comes
 * from its builder's global categories, the builder's own category, the categories of the option
 * whose value matches each template property, and the ids stored as JSON in DirectCategoryIds,
 * then widened with every ancestor up the parent chain. An item's set is its template's links plus
 * its own JSON ids, widened the same way. Builder sync, hierarchy propagation and
 * organization-wide recalculation all write templates first and items after, so items build on the
 * updated template links. All methods share one DbContext, and the preview and source-explanation
 * methods only read.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// The Sync, Propagate and RecalculateAll methods catch failures, log them and return them in the
/// result's Success and ErrorMessage. RecalculateItemTemplateCategoriesAsync, the ancestor lookups
/// and the two preview methods let exceptions reach the caller.
/// </summary>
public class CategoryPropagationService : ICategoryPropagationService
{
    /// <summary>
    /// Every query and save here goes through this one context. A method called from another
    /// method, such as the item sync or the single-template recalculation, sees and changes the
    /// same tracked entities, and its SaveChangesAsync also writes anything the caller still has
    /// pending.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<CategoryPropagationService> _logger;

    public CategoryPropagationService(ApplicationDbContext context, ILogger<CategoryPropagationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns a failed result when no builder has this id. Otherwise every matched template is
    /// counted as updated whether or not its links changed, and the item counts come from the
    /// cascaded item syncs.
    /// </summary>
    public async Task<CategoryPropagationResult> SyncTemplateBulderCategoriesToItemTemplatesAsync(int templateBuilderId)
    {
        var result = new CategoryPropagationResult();

        try
        {
            // Get the Template Builder
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.GlobalCategories)
                .Include(tb => tb.Properties)
                    .ThenInclude(p => p.Options)
                        .ThenInclude(o => o.OptionCategories)
                .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

            if (templateBuilder == null)
            {
                result.Success = false;
                result.ErrorMessage = "Template Builder not found";
                return result;
            }

            // Get all Item Templates that use this Template Builder
            var itemTemplates = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(it => it.Categories)
                .Include(it => it.Properties)
                .Where(it => it.TemplateBuilderId == templateBuilderId && it.OrganizationId == templateBuilder.OrganizationId)
                .ToListAsync();

            // Get the IDs of global categories from Template Builder
            var globalCategoryIds = templateBuilder.GlobalCategories.Select(gc => gc.CategoryId).ToHashSet();

            // Also get categories created for the Template Builder itself
            var tbCategory = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilderId);
            // Only the first category tagged with this builder id is used; when none exists, no
            // own category is added.
            int? tbCategoryId = tbCategory?.Id;

            // Pre-fetch all needed categories
            var allCategoryIds = await _context.ItemCategories
                .Where(c => globalCategoryIds.Contains(c.Id))
                .ToListAsync();

            // Each template's set is rebuilt from scratch, so a link that comes from none of the
            // sources below, and is not an ancestor of one, is dropped when Categories is cleared.
            // Example: globals {2}, own category 6, property Color=Red whose option carries 12,
            // and DirectCategoryIds "[9]" give {2,6,12,9} before ancestors.
            foreach (var itemTemplate in itemTemplates)
            {
                // Start with global categories that should always be applied
                var categoryIds = new HashSet<int>(globalCategoryIds);

                // Add TB's own category
                if (tbCategoryId.HasValue)
                {
                    categoryIds.Add(tbCategoryId.Value);
                }

                // Add categories from matching properties/options based on TB's property configurations
                foreach (var itProp in itemTemplate.Properties)
                {
                    // Property names are compared by exact string equality, and only the first
                    // builder property with that name is used; a template property with no builder
                    // counterpart adds nothing.
                    var tbProperty = templateBuilder.Properties
                        .FirstOrDefault(p => p.PropertyName == itProp.PropertyName);

                    if (tbProperty != null)
                    {
                        // Only the first option whose Value equals the template's value
                        // contributes, so each template property maps to at most one option's
                        // categories.
                        var matchingOption = tbProperty.Options
                            .FirstOrDefault(o => o.Value == itProp.PropertyValue);

                        if (matchingOption != null)
                        {
                            foreach (var optCat in matchingOption.OptionCategories)
                            {
                                categoryIds.Add(optCat.CategoryId);
                            }
                        }
                    }
                }

                // PRESERVE existing direct category assignments (categories not from TB/properties/hierarchy)
                var directCategoryIds = GetDirectCategoryIds(itemTemplate);
                // Malformed or empty JSON in DirectCategoryIds contributes nothing here, rather
                // than failing the sync.
                categoryIds.UnionWith(directCategoryIds);

                // Get full set including ancestors
                var fullCategorySet = await CalculateFullCategorySetAsync(categoryIds);

                // Get the actual category entities
                var categoriesToAssign = await _context.ItemCategories
                    .Where(c => fullCategorySet.Contains(c.Id))
                    .ToListAsync();

                // Update item template categories
                itemTemplate.Categories.Clear();
                // Ids in the full set that have no ItemCategory row are not returned by the query
                // and so are never linked.
                foreach (var cat in categoriesToAssign)
                {
                    itemTemplate.Categories.Add(cat);
                }

                // Counted per template whether or not the new set differs from the old one.
                result.UpdatedTemplateCount++;
                result.UpdatedTemplateNames.Add(itemTemplate.Name);
            }

            // Template links are saved before the cascade because each item sync takes the
            // template's Categories as its base. Once saved they stay, even if a later step fails.
            await _context.SaveChangesAsync();

            // Also sync all items for each affected template (cascade down - PROPAGATES, doesn't replace)
            foreach (var itemTemplate in itemTemplates)
            {
                // The item sync reuses this context, so it loads the same tracked template with
                // its updated links. Only its counts and names are merged here; its Success and
                // ErrorMessage are not copied into this result.
                var syncResult = await SyncItemTemplateCategoryToItemsAsync(itemTemplate.Id);
                result.UpdatedItemCount += syncResult.UpdatedItemCount;
                result.UpdatedItemNames.AddRange(syncResult.UpdatedItemNames);
            }

            _logger.LogInformation("Synced categories for TB {TBId}: {TemplateCount} templates, {ItemCount} items updated",
                templateBuilderId, result.UpdatedTemplateCount, result.UpdatedItemCount);
        }
        catch (Exception ex)
        {
            // The exception's message becomes the result's ErrorMessage; template links written by
            // the save before the cascade are not undone.
            _logger.LogError(ex, "Error syncing categories for Template Builder {TBId}", templateBuilderId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Re-links each non-deleted item of one template to the template's stored categories plus the
    /// item's own direct ids, widened with ancestors. The template itself is not recomputed, and
    /// deleted items are left untouched.
    /// </summary>
    public async Task<CategoryPropagationResult> SyncItemTemplateCategoryToItemsAsync(int itemTemplateId)
    {
        var result = new CategoryPropagationResult();

        try
        {
            var itemTemplate = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(it => it.Categories)
                .FirstOrDefaultAsync(it => it.Id == itemTemplateId);

            if (itemTemplate == null)
            {
                result.Success = false;
                result.ErrorMessage = "ItemTemplate not found";
                return result;
            }

            // Used exactly as stored; adding ancestors again below leaves the set unchanged when
            // the template already holds them.
            var templateCategoryIds = itemTemplate.Categories.Select(c => c.Id).ToHashSet();

            // Get all items using this template
            var items = await _context.Items
                .Include(i => i.Categories)
                .Where(i => i.TemplateId == itemTemplateId && !i.IsDeleted)
                .ToListAsync();

            // Step 1: Collect template categories plus every item's direct categories
            var allCategoryIds = new HashSet<int>(templateCategoryIds);
            // This pass only serves batch loading: the union over all items lets one query fetch
            // every ItemCategory any item can need, instead of one entity query per item.
            foreach (var item in items)
            {
                var directIds = GetDirectCategoryIds(item);
                allCategoryIds.UnionWith(directIds);
            }

            // Step 2: Include ancestors and batch load all categories needed
            var fullCategoryIds = await CalculateFullCategorySetAsync(allCategoryIds);
            // Ids in the full set that have no ItemCategory row never enter the dictionary, and
            // TryGetValue skips them below.
            var categoriesDict = await _context.ItemCategories
                .Where(c => fullCategoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id);

            // Step 3: Apply categories to each item
            foreach (var item in items)
            {
                var directCategoryIds = GetDirectCategoryIds(item);

                // Combine template categories with this item's direct categories
                var itemCategoryIds = new HashSet<int>(templateCategoryIds);
                // Example: template links {3,1} and item DirectCategoryIds "[9]", where 9's parent
                // is 4, give base {3,1,9} and full set {3,1,9,4}. Each
                // CalculateFullCategorySetAsync call re-reads every category's id and parent, so
                // ancestry is worked out per item against the current hierarchy.
                itemCategoryIds.UnionWith(directCategoryIds);

                // Get full set including ancestors
                var fullItemCategoryIds = await CalculateFullCategorySetAsync(itemCategoryIds);

                // Apply categories from cache
                item.Categories.Clear();
                foreach (var catId in fullItemCategoryIds)
                {
                    if (categoriesDict.TryGetValue(catId, out var cat))
                    {
                        item.Categories.Add(cat);
                    }
                }

                // Every non-deleted item of the template is counted, changed or not.
                result.UpdatedItemCount++;
                result.UpdatedItemNames.Add(item.Name);
            }

            // All item changes from this method are written in this one save.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Synced categories from ItemTemplate {ITId} to {Count} items (preserving direct assignments)",
                itemTemplateId, result.UpdatedItemCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing categories from ItemTemplate {ITId}", itemTemplateId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Gets DirectCategoryIds from an Item (returns empty set if null)
    /// </summary>
    private HashSet<int> GetDirectCategoryIds(Item item)
    {
        // Null or empty text means the item has no direct picks.
        if (string.IsNullOrEmpty(item.DirectCategoryIds))
            return new HashSet<int>();

        try
        {
            // DirectCategoryIds holds a JSON int array such as "[4,9]". The literal null
            // deserializes to null and yields an empty set, and duplicate ids collapse in the
            // HashSet.
            var ids = JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds);
            return ids != null ? new HashSet<int>(ids) : new HashSet<int>();
        }
        catch
        {
            // Any parse failure, such as text that is not an int array, counts as no direct picks
            // instead of throwing.
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// Gets DirectCategoryIds from an ItemTemplate (returns empty set if null)
    /// </summary>
    private HashSet<int> GetDirectCategoryIds(ItemTemplate template)
    {
        // Applies the same parsing rules as the Item overload, to the template's own
        // DirectCategoryIds.
        if (string.IsNullOrEmpty(template.DirectCategoryIds))
            return new HashSet<int>();

        try
        {
            var ids = JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
            return ids != null ? new HashSet<int>(ids) : new HashSet<int>();
        }
        catch
        {
            return new HashSet<int>();
        }
    }

    /// <summary>
    /// Sets DirectCategoryIds on an Item from a collection of category IDs
    /// </summary>
    private void SetDirectCategoryIds(Item item, IEnumerable<int> categoryIds)
    {
        // The input is materialized once so that Any and Serialize see the same sequence. An empty
        // input stores null, which GetDirectCategoryIds reads back as an empty set, and order and
        // duplicates are kept in the JSON.
        var ids = categoryIds.ToList();
        item.DirectCategoryIds = ids.Any()
            ? JsonSerializer.Serialize(ids)
            : null;
    }

    /// <summary>
    /// Rebuilds one template's links from its builder the same way the builder sync does, saves,
    /// and returns true. It returns false without changes when the template is missing, has no
    /// builder id, or its builder is missing. The template's items are not touched.
    /// </summary>
    public async Task<bool> RecalculateItemTemplateCategoriesAsync(int itemTemplateId)
    {
        // Unlike the template loads that call IgnoreQueryFilters, this query keeps any global
        // query filters, so a template they hide counts as missing.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Categories)
            .Include(it => it.Properties)
            .FirstOrDefaultAsync(it => it.Id == itemTemplateId);

        if (itemTemplate == null || itemTemplate.TemplateBuilderId == null)
        {
            return false;
        }

        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.GlobalCategories)
            .Include(tb => tb.Properties)
                .ThenInclude(p => p.Options)
                    .ThenInclude(o => o.OptionCategories)
            .FirstOrDefaultAsync(tb => tb.Id == itemTemplate.TemplateBuilderId.Value);

        if (templateBuilder == null)
        {
            return false;
        }

        // Calculate applicable categories from Template Builder
        var categoryIds = new HashSet<int>();

        // Global categories
        foreach (var gc in templateBuilder.GlobalCategories)
        {
            categoryIds.Add(gc.CategoryId);
        }

        // TB's own category
        var tbCategory = await _context.ItemCategories
            .FirstOrDefaultAsync(c => c.TemplateBuilderId == itemTemplate.TemplateBuilderId.Value);
        // As in the builder sync, only the first category tagged with this builder id is added.
        if (tbCategory != null)
        {
            categoryIds.Add(tbCategory.Id);
        }

        // Property-based categories
        foreach (var itProp in itemTemplate.Properties)
        {
            // Matches the builder sync: first builder property by exact name, then first option by
            // exact value.
            var tbProperty = templateBuilder.Properties
                .FirstOrDefault(p => p.PropertyName == itProp.PropertyName);

            if (tbProperty != null)
            {
                var matchingOption = tbProperty.Options
                    .FirstOrDefault(o => o.Value == itProp.PropertyValue);

                if (matchingOption != null)
                {
                    foreach (var optCat in matchingOption.OptionCategories)
                    {
                        categoryIds.Add(optCat.CategoryId);
                    }
                }
            }
        }

        // PRESERVE existing direct category assignments (categories not from TB/properties/hierarchy)
        // This ensures directly assigned categories are never removed during recalculation
        var directCategoryIds = GetDirectCategoryIds(itemTemplate);
        // Example: builder sources {2,6} and DirectCategoryIds "[9]" give {2,6,9} before ancestors
        // are added.
        categoryIds.UnionWith(directCategoryIds);

        // Get full set including ancestors
        var fullCategoryIds = await CalculateFullCategorySetAsync(categoryIds);

        // Get the actual category entities
        var categoriesToAssign = await _context.ItemCategories
            .Where(c => fullCategoryIds.Contains(c.Id))
            .ToListAsync();

        // Update the template categories
        itemTemplate.Categories.Clear();
        // The template's links are replaced wholesale. The save below also writes anything else
        // pending on the shared context, which matters when this runs inside
        // PropagateHierarchyChangeAsync.
        foreach (var cat in categoriesToAssign)
        {
            itemTemplate.Categories.Add(cat);
        }

        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Gets all ancestor category IDs for given child categories by traversing the parent chain
    /// </summary>
    public async Task<HashSet<int>> GetAncestorCategoryIdsAsync(int categoryId)
    {
        // Walks up from one category, adding each parent until it reaches a category with no
        // parent or an id it cannot find; the starting id itself is not included. Example: 5 under
        // 3 under 1 yields {3,1}. The id/parent list is not narrowed to one organization.
        var ancestors = new HashSet<int>();
        var allCategories = await _context.ItemCategories
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToListAsync();

        var currentId = categoryId;
        while (true)
        {
            // Each step is a linear scan of the list; a root and an unknown id both end the walk.
            var category = allCategories.FirstOrDefault(c => c.Id == currentId);
            if (category?.ParentCategoryId == null)
                break;

            ancestors.Add(category.ParentCategoryId.Value);
            currentId = category.ParentCategoryId.Value;
        }

        return ancestors;
    }

    /// <summary>
    /// Gets all ancestor category IDs for multiple child categories
    /// </summary>
    public async Task<HashSet<int>> GetAncestorCategoryIdsAsync(IEnumerable<int> categoryIds)
    {
        // Returns the union of the ancestors of all inputs. An input is left out unless it is an
        // ancestor of another input. Example: 5 and 7 both under 3, and 3 under 1, with inputs
        // {5,7}: walking 5 adds 3 and 1; walking 7 finds 3 already present and stops, giving
        // {3,1}.
        var ancestors = new HashSet<int>();
        var allCategories = await _context.ItemCategories
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToListAsync();

        foreach (var categoryId in categoryIds)
        {
            var currentId = categoryId;
            while (true)
            {
                var category = allCategories.FirstOrDefault(c => c.Id == currentId);
                if (category?.ParentCategoryId == null)
                    break;

                // Stopping at an ancestor already in the set loses nothing, because the walk that
                // first added it went on to add everything above it. The same check also ends a
                // walk that returns to an id it has already recorded.
                if (ancestors.Add(category.ParentCategoryId.Value))
                {
                    currentId = category.ParentCategoryId.Value;
                }
                else
                {
                    // Already have this ancestor, skip traversing further (already processed)
                    break;
                }
            }
        }

        return ancestors;
    }

    /// <summary>
    /// Calculates full category set including ancestors
    /// Returns categories that are directly assigned + all ancestors in hierarchy
    /// </summary>
    private async Task<HashSet<int>> CalculateFullCategorySetAsync(IEnumerable<int> baseCategoryIds)
    {
        // Input ids are kept even when no row exists for them; callers drop those ids when they
        // look up entities. Example: {5,7} with the hierarchy above gives {5,7,3,1}. The input is
        // enumerated twice, which is harmless for the HashSets the callers pass.
        var fullSet = new HashSet<int>(baseCategoryIds);

        // Get all ancestors of the base categories
        var ancestorIds = await GetAncestorCategoryIdsAsync(baseCategoryIds);
        fullSet.UnionWith(ancestorIds);

        return fullSet;
    }

    /// <summary>
    /// Propagates hierarchy changes: re-inherits categories for templates/items using affected categories.
    /// This does NOT replace DirectCategoryIds - only updates inherited Category assignments.
    /// </summary>
    public async Task<CategoryPropagationResult> PropagateHierarchyChangeAsync(int organizationId, int changedCategoryId)
    {
        // Works within one organization. It finds the changed category and its descendants, then
        // re-links the templates, and after them the items, that currently link any of those
        // categories. Counts cover every selected template and item, changed or not.
        var result = new CategoryPropagationResult();

        try
        {
            // Find all categories affected by this change (descendants + the category itself)
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == organizationId)
                .Select(c => new { c.Id, c.ParentCategoryId })
                .ToListAsync();

            // Build set of affected category IDs (changed category + all descendants)
            var affectedCategoryIds = new HashSet<int> { changedCategoryId };
            // Breadth-first walk down from the changed category, over this organization's
            // categories only; Add returning false keeps a child from being queued twice. Example:
            // 3 with children 5 and 7, and 8 under 5, gives {3,5,7,8}.
            var queue = new Queue<int>();
            queue.Enqueue(changedCategoryId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                var childIds = allCategories.Where(c => c.ParentCategoryId == currentId).Select(c => c.Id);
                foreach (var childId in childIds)
                {
                    if (affectedCategoryIds.Add(childId))
                    {
                        queue.Enqueue(childId);
                    }
                }
            }

            // Find templates that have any of the affected categories assigned
            var itemTemplates = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(it => it.Categories)
                .Where(it => it.OrganizationId == organizationId)
                .Where(it => it.Categories.Any(c => affectedCategoryIds.Contains(c.Id)))
                .ToListAsync();

            // Load all categories of the organization for assignment
            var categoriesById = await _context.ItemCategories
                .Where(c => c.OrganizationId == organizationId)
                .ToDictionaryAsync(c => c.Id);

            // Update ItemTemplates - re-inherit ancestors with the new hierarchy
            foreach (var template in itemTemplates)
            {
                // Templates with a builder are rebuilt from their sources first, so ancestors from
                // the old tree are dropped. Templates without one keep their current links as the base.
                if (template.TemplateBuilderId != null)
                {
                    // The recalculation loads this template id through the same context, so it
                    // rewrites the Categories of the tracked instance held in this loop and saves
                    // at once. Its false result is ignored, for example when the builder no longer
                    // exists; the current links are then used as they are.
                    await RecalculateItemTemplateCategoriesAsync(template.Id);
                }
                // The base is whatever links the template holds at this point. For a template
                // without a builder, every current link, ancestors from the earlier tree included,
                // stays in the set, and only new ancestors are added.
                var currentCategoryIds = template.Categories.Select(c => c.Id).ToHashSet();
                var fullCategorySet = await CalculateFullCategorySetAsync(currentCategoryIds);

                template.Categories.Clear();
                foreach (var catId in fullCategorySet)
                {
                    // categoriesById holds only this organization's categories, so linked ids from
                    // any other organization are dropped when the links are reassigned.
                    if (categoriesById.TryGetValue(catId, out var cat))
                    {
                        template.Categories.Add(cat);
                    }
                }
                // Every selected template is counted, changed or not.
                result.UpdatedTemplateCount++;
                result.UpdatedTemplateNames.Add(template.Name);
            }

            // Templates are saved before the item pass because each item's base is read back from
            // the stored template links.
            await _context.SaveChangesAsync();

            // Now propagate to Items that have any of the affected categories assigned
            var orgItems = await _context.Items
                .Include(i => i.Categories)
                .Where(i => i.OrganizationId == organizationId && !i.IsDeleted)
                .Where(i => i.Categories.Any(c => affectedCategoryIds.Contains(c.Id)))
                .ToListAsync();

            // Items are chosen by the links they held before this run. An item not linked to an
            // affected category is not revisited, even if its template changed here.
            foreach (var item in orgItems)
            {
                // Base is the template's categories plus the item's direct picks, as in the sync.
                var currentCategoryIds = GetDirectCategoryIds(item);
                // An item without a template uses only its direct ids, so one with no stored
                // direct ids ends up with no categories at all.
                if (item.TemplateId.HasValue)
                {
                    var templateId = item.TemplateId.Value;
                    // One query per item, reading the template's saved links, with
                    // IgnoreQueryFilters so that templates hidden by global filters still count.
                    // Example: template links {3,1} and item direct "[9]" give base {9,3,1}.
                    currentCategoryIds.UnionWith(await _context.ItemTemplates
                        .IgnoreQueryFilters()
                        .Where(t => t.Id == templateId)
                        .SelectMany(t => t.Categories.Select(c => c.Id))
                        .ToListAsync());
                }
                var fullCategorySet = await CalculateFullCategorySetAsync(currentCategoryIds);

                item.Categories.Clear();
                foreach (var catId in fullCategorySet)
                {
                    if (categoriesById.TryGetValue(catId, out var cat))
                    {
                        item.Categories.Add(cat);
                    }
                }
                result.UpdatedItemCount++;
                result.UpdatedItemNames.Add(item.Name);
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Propagated hierarchy change for category {CategoryId}: {TemplateCount} templates, {ItemCount} items updated",
                changedCategoryId, result.UpdatedTemplateCount, result.UpdatedItemCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error propagating hierarchy change for category {CategoryId}", changedCategoryId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Recalculates all categories for an organization. Useful after bulk operations or data migration.
    /// </summary>
    public async Task<CategoryPropagationResult> RecalculateAllCategoriesForOrganizationAsync(int organizationId)
    {
        var result = new CategoryPropagationResult();

        try
        {
            // Get all categories for this organization
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == organizationId)
                .ToDictionaryAsync(c => c.Id);

            // Get all templates
            var templateBuilders = await _context.TemplateBuilders
                .Include(tb => tb.GlobalCategories)
                .Include(tb => tb.Properties)
                    .ThenInclude(p => p.Options)
                        .ThenInclude(o => o.OptionCategories)
                .Where(tb => tb.OrganizationId == organizationId && !tb.IsDeleted)
                .ToListAsync();

            // Maps each builder id to the category tagged with it. ToDictionary throws if two of
            // this organization's categories carry the same builder id, and the catch turns that
            // into a failed result before anything is saved.
            var tbCategoryLookup = allCategories.Values
                .Where(c => c.TemplateBuilderId != null)
                .ToDictionary(c => c.TemplateBuilderId!.Value, c => c.Id);

            // Get all item templates
            var itemTemplates = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(it => it.Categories)
                .Include(it => it.Properties)
                .Where(it => it.OrganizationId == organizationId)
                .ToListAsync();

            // Unlike the builder sync, templates are written and counted only when the computed
            // set differs from the current one.
            foreach (var template in itemTemplates)
            {
                HashSet<int> categoryIds;

                if (template.TemplateBuilderId != null)
                {
                    var templateBuilder = templateBuilders.FirstOrDefault(t => t.Id == template.TemplateBuilderId.Value);
                    // A template whose builder is deleted, belongs to another organization or does
                    // not exist is skipped. Its links stay as they are, it is not counted, and
                    // they still feed the item pass below.
                    if (templateBuilder == null) continue;

                    // Base categories from TB
                    categoryIds = new HashSet<int>();

                    // TB's own category
                    if (tbCategoryLookup.TryGetValue(templateBuilder.Id, out var tbCategoryId))
                        categoryIds.Add(tbCategoryId);

                    // Global categories
                    foreach (var gc in templateBuilder.GlobalCategories)
                        categoryIds.Add(gc.CategoryId);

                    // Property-based categories
                    foreach (var itProp in template.Properties)
                    {
                        var tbProperty = templateBuilder.Properties
                            .FirstOrDefault(p => p.PropertyName == itProp.PropertyName);
                        if (tbProperty != null)
                        {
                            var matchingOption = tbProperty.Options
                                .FirstOrDefault(o => o.Value == itProp.PropertyValue);
                            if (matchingOption != null)
                            {
                                foreach (var optCat in matchingOption.OptionCategories)
                                    categoryIds.Add(optCat.CategoryId);
                            }
                        }
                    }

                    // PRESERVE existing direct category assignments (categories not from TB/properties/hierarchy)
                    var directCategoryIds = GetDirectCategoryIds(template);
                    categoryIds.UnionWith(directCategoryIds);
                }
                else
                {
                    // No TB - keep current categories (may include direct assignments)
                    categoryIds = template.Categories.Select(c => c.Id).ToHashSet();
                }

                // Calculate full set with ancestors
                var fullCategorySet = await CalculateFullCategorySetAsync(categoryIds);
                var currentCategoryIds = template.Categories.Select(c => c.Id).ToHashSet();

                // Compared as id sets, so order and entity instances do not matter.
                if (!fullCategorySet.SetEquals(currentCategoryIds))
                {
                    template.Categories.Clear();
                    foreach (var catId in fullCategorySet)
                    {
                        // Only this organization's categories can be linked; ids outside it are
                        // dropped.
                        if (allCategories.TryGetValue(catId, out var cat))
                        {
                            template.Categories.Add(cat);
                        }
                    }
                    result.UpdatedTemplateCount++;
                    result.UpdatedTemplateNames.Add(template.Name);
                }
            }

            // Saved before the item pass, although items use the in-memory template links captured
            // in the lookup below rather than reading them back.
            await _context.SaveChangesAsync();

            // Now process all items using pre-computed template category sets
            var items = await _context.Items
                .Include(i => i.Categories)
                .Where(i => i.OrganizationId == organizationId && !i.IsDeleted)
                .ToListAsync();

            // Build template category lookup for Items
            var templateCategoryLookup = itemTemplates.ToDictionary(
                t => t.Id,
                t => t.Categories.Select(c => c.Id).ToHashSet()
            );

            // The lookup is built after the template loop, so it holds each template's new links,
            // or its existing ones if the template was skipped or unchanged.
            foreach (var item in items)
            {
                var categoryIds = new HashSet<int>();

                // Add template's pre-computed category set
                if (item.TemplateId.HasValue && templateCategoryLookup.TryGetValue(item.TemplateId.Value, out var templateCategoryIds))
                {
                    // An item whose template is not among this organization's templates gets only
                    // its direct ids.
                    categoryIds.UnionWith(templateCategoryIds);
                }

                // Add item's direct categories (merge proper - PROPAGATES, doesn't replace)
                var directCategoryIds = GetDirectCategoryIds(item);
                categoryIds.UnionWith(directCategoryIds);

                // Calculate full set with ancestors (fast - no template queries needed)
                var fullCategorySet = await CalculateFullCategorySetAsync(categoryIds);
                var currentCategoryIds = item.Categories.Select(c => c.Id).ToHashSet();

                // Unchanged items are neither rewritten nor counted. Example: template set {3,1}
                // and item direct "[9]", with 9 under 4, give {3,1,9,4}; an item already linked to
                // exactly those four is skipped.
                if (!fullCategorySet.SetEquals(currentCategoryIds))
                {
                    item.Categories.Clear();
                    foreach (var catId in fullCategorySet)
                    {
                        if (allCategories.TryGetValue(catId, out var cat))
                        {
                            item.Categories.Add(cat);
                        }
                    }
                    result.UpdatedItemCount++;
                    result.UpdatedItemNames.Add(item.Name);
                }
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Recalculated all categories for org {OrgId}: {TemplateCount} templates, {ItemCount} items updated",
                organizationId, result.UpdatedTemplateCount, result.UpdatedItemCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recalculating categories for organization {OrgId}", organizationId);
            result.Success = false;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Reports, without saving, what removing categories would do to this builder's templates:
    /// removal from the globals when optionId is null, otherwise from that one option. A missing
    /// builder, or an empty difference between current and new ids, returns a result with only the
    /// builder id and source description set.
    /// </summary>
    public async Task<CategoryRemovalPreviewResult> PreviewCategoryRemovalAsync(
        int templateBuilderId,
        int? optionId,
        List<int> currentCategoryIds,
        List<int> newCategoryIds)
    {
        var result = new CategoryRemovalPreviewResult
        {
            TemplateBuilderId = templateBuilderId,
            SourceDescription = optionId.HasValue ? "property option" : "global categories"
        };

        // Find categories being removed
        var removedCategoryIds = currentCategoryIds.Except(newCategoryIds).ToHashSet();

        // Only ids in currentCategoryIds but not in newCategoryIds are checked. Example: current
        // [2,5,8] and new [5] give removed {2,8}.
        if (!removedCategoryIds.Any())
        {
            return result; // No categories being removed, nothing to check
        }

        // Get the Template Builder with all related data
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.GlobalCategories)
            .Include(tb => tb.Properties)
                .ThenInclude(p => p.Options)
                    .ThenInclude(o => o.OptionCategories)
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        if (templateBuilder == null)
        {
            return result;
        }

        // Get all categories being removed for name lookup
        var allCategoryIds = new HashSet<int>(removedCategoryIds);
        // Names are looked up only for the removed ids; an id with no row is shown as "Category
        // {id}".
        var categoryNames = await _context.ItemCategories
            .Where(c => allCategoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        // Get all ItemTemplates that use this Template Builder
        var itemTemplates = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Include(it => it.Categories)
            .Include(it => it.Properties)
            .Where(it => it.TemplateBuilderId == templateBuilderId && it.OrganizationId == templateBuilder.OrganizationId)
            .ToListAsync();

        // For each category being removed
        foreach (var removedCatId in removedCategoryIds)
        {
            var categoryName = categoryNames.GetValueOrDefault(removedCatId, $"Category {removedCatId}");

            // Check if this category will still be retained from other sources

            // 1. Check if it's a global category (stays with new configuration)
            var otherSources = new List<string>();
            // Sources are gathered per removed category from the builder alone. A template's
            // direct ids, the builder's own category and ancestry are not consulted here or in the
            // retention check below.
            var affectedTemplateIds = new HashSet<int>();

            // If removing an option's categories, check if it's still in global categories
            if (optionId.HasValue)
            {
                // Globals count as a remaining source only when an option is being changed; with
                // optionId null, the globals are what is being edited.
                var isInGlobalCategories = templateBuilder.GlobalCategories.Any(gc => gc.CategoryId == removedCatId);
                if (isInGlobalCategories)
                {
                    otherSources.Add("Global Categories");
                }
            }

            // 2. Check if it's tied to other properties/options
            foreach (var property in templateBuilder.Properties)
            {
                // With optionId null this filter excludes nothing, because no int Id equals null.
                // Each option carrying the category adds its own "Property: Value" entry, so one
                // category can list several sources.
                foreach (var option in property.Options.Where(o => o.Id != optionId)) // Exclude option being removed
                {
                    if (option.OptionCategories.Any(oc => oc.CategoryId == removedCatId))
                    {
                        otherSources.Add($"{property.PropertyName}: {option.Value}");
                    }
                }
            }

            // 3. Check if any ItemTemplate will lose this category
            foreach (var itemTemplate in itemTemplates)
            {
                // Check if this ItemTemplate has the category directly assigned
                var hasCategory = itemTemplate.Categories.Any(c => c.Id == removedCatId);
                // Only templates currently linked to the category can lose it; unlinked templates
                // are ignored even if they match a source.
                if (hasCategory)
                {
                    // Check if it would STILL have the category after removal
                    var willRetain = false;

                    // Check global categories
                    if (optionId.HasValue) // Only check if we're removing option categories
                    {
                        var isInGlobal = templateBuilder.GlobalCategories.Any(gc => gc.CategoryId == removedCatId);
                        if (isInGlobal) willRetain = true;
                    }

                    // Check if ItemTemplate has the property that triggers this category
                    if (!willRetain)
                    {
                        foreach (var itProp in itemTemplate.Properties)
                        {
                            var tbProperty = templateBuilder.Properties
                                .FirstOrDefault(p => p.PropertyName == itProp.PropertyName);

                            if (tbProperty != null)
                            {
                                // For the category to be retained through an option, the
                                // template's value must select an option other than the one being
                                // changed, and that option must carry the category. The loop stops
                                // at the first such property.
                                var matchingOption = tbProperty.Options
                                    .FirstOrDefault(o => o.Value == itProp.PropertyValue && o.Id != optionId);

                                if (matchingOption != null &&
                                    matchingOption.OptionCategories.Any(oc => oc.CategoryId == removedCatId))
                                {
                                    willRetain = true;
                                    break;
                                }
                            }
                        }
                    }

                    // If category will be lost for this ItemTemplate
                    if (!willRetain)
                    {
                        // A category goes to CategoriesKeptFromOtherSources only when another
                        // source exists and no template loses it. If any template loses it, it
                        // goes to CategoriesToRemove even when other sources exist. With neither,
                        // it is not reported at all.
                        affectedTemplateIds.Add(itemTemplate.Id);
                    }
                }
            }

            // Categorize the result
            if (otherSources.Any() && !affectedTemplateIds.Any())
            {
                // Category is retained from other sources
                result.CategoriesKeptFromOtherSources.Add(new CategoryRetentionInfo
                {
                    CategoryId = removedCatId,
                    CategoryName = categoryName,
                    OtherSources = otherSources
                });
            }
            else if (affectedTemplateIds.Any())
            {
                // Category will be removed from ItemTemplates
                var affectedItemCount = await _context.Items
                    .Where(i => affectedTemplateIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted)
                    .CountAsync();

                // The item count covers non-deleted items of the affected templates; an item with
                // no template is counted under template id 0.
                result.CategoriesToRemove.Add(new CategoryRemovalInfo
                {
                    CategoryId = removedCatId,
                    CategoryName = categoryName,
                    AffectedTemplateCount = affectedTemplateIds.Count,
                    AffectedItemCount = affectedItemCount
                });

                // The totals are maxima over categories, not sums. Example: one category affecting
                // 3 templates and 40 items and another affecting 5 templates and 10 items give
                // totals of 5 templates and 40 items.
                result.AffectedTemplateCount = Math.Max(result.AffectedTemplateCount, affectedTemplateIds.Count);
                result.AffectedItemCount = Math.Max(result.AffectedItemCount, affectedItemCount);
            }
            // Otherwise, category is completely gone (no other sources, not on any templates)
        }

        return result;
    }

    /// <summary>
    /// Gets all categories that will be assigned to an ItemTemplate with their sources.
    /// This helps explain to the user WHY each category is assigned.
    /// </summary>
    public async Task<List<CategorySourceInfo>> GetCategorySourcesForItemTemplateAsync(int itemTemplateId)
    {
        // Builds the set the builder sync would assign to this template, with the reasons behind
        // each entry, instead of reading the template's stored links. A missing template or a
        // missing builder yields an empty list. A template without a builder reports each stored
        // link as a direct assignment.
        var result = new List<CategorySourceInfo>();

        // Like the single-template recalculation, this query keeps any global query filters.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Categories)
            .Include(it => it.Properties)
            .FirstOrDefaultAsync(it => it.Id == itemTemplateId);

        if (itemTemplate == null || itemTemplate.TemplateBuilderId == null)
        {
            // No TB - all categories are direct assignments
            foreach (var cat in itemTemplate?.Categories ?? new List<ItemCategory>())
            {
                result.Add(new CategorySourceInfo
                {
                    CategoryId = cat.Id,
                    CategoryName = cat.Name,
                    Sources = new List<string> { "Direct Assignment" },
                    IsFromDirectAssignment = true
                });
            }
            return result;
        }

        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.GlobalCategories)
            .Include(tb => tb.Properties)
                .ThenInclude(p => p.Options)
                    .ThenInclude(o => o.OptionCategories)
            .FirstOrDefaultAsync(tb => tb.Id == itemTemplate.TemplateBuilderId.Value);

        if (templateBuilder == null)
        {
            return result;
        }

        // Build a dictionary of category sources
        var categorySourceMap = new Dictionary<int, CategorySourceInfo>();

        // 1. Check global categories
        foreach (var gc in templateBuilder.GlobalCategories)
        {
            // One entry per category: later sources append to that entry's Sources and set further
            // flags instead of adding duplicates. FindAsync runs only when an entry is created,
            // and a missing row falls back to the "Category {id}" name.
            if (!categorySourceMap.TryGetValue(gc.CategoryId, out var sourceInfo))
            {
                var cat = await _context.ItemCategories.FindAsync(gc.CategoryId);
                sourceInfo = new CategorySourceInfo
                {
                    CategoryId = gc.CategoryId,
                    CategoryName = cat?.Name ?? $"Category {gc.CategoryId}",
                    Sources = new List<string>()
                };
                categorySourceMap[gc.CategoryId] = sourceInfo;
            }
            sourceInfo.IsFromGlobal = true;
            sourceInfo.Sources.Add("Global Categories");
        }

        // 2. Check property/option-based categories
        foreach (var itProp in itemTemplate.Properties)
        {
            var tbProperty = templateBuilder.Properties
                .FirstOrDefault(p => p.PropertyName == itProp.PropertyName);

            if (tbProperty != null)
            {
                var matchingOption = tbProperty.Options
                    .FirstOrDefault(o => o.Value == itProp.PropertyValue);

                if (matchingOption != null)
                {
                    foreach (var optCat in matchingOption.OptionCategories)
                    {
                        if (!categorySourceMap.TryGetValue(optCat.CategoryId, out var sourceInfo))
                        {
                            var cat = await _context.ItemCategories.FindAsync(optCat.CategoryId);
                            sourceInfo = new CategorySourceInfo
                            {
                                CategoryId = optCat.CategoryId,
                                CategoryName = cat?.Name ?? $"Category {optCat.CategoryId}",
                                Sources = new List<string>()
                            };
                            categorySourceMap[optCat.CategoryId] = sourceInfo;
                        }
                        sourceInfo.IsFromOption = true;
                        // When several matching options carry the same category,
                        // OptionPropertyName and OptionValue keep the last one, while Sources
                        // lists them all.
                        sourceInfo.OptionPropertyName = tbProperty.PropertyName;
                        sourceInfo.OptionValue = matchingOption.Value;
                        sourceInfo.Sources.Add($"{tbProperty.PropertyName}: {matchingOption.Value}");
                    }
                }
            }
        }

        // 2b. Add the builder's own category and direct picks, which the sync also assigns
        var ownCategory = await _context.ItemCategories
            .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilder.Id);
        // Direct ids are listed before the builder's own category, so a category that is both
        // shows "Direct Assignment" and then "Template Builder"; only the direct source sets
        // IsFromDirectAssignment.
        var extraSources = GetDirectCategoryIds(itemTemplate)
            .Select(id => (Id: id, Source: "Direct Assignment"))
            .ToList();
        if (ownCategory != null)
        {
            extraSources.Add((ownCategory.Id, "Template Builder"));
        }
        foreach (var (extraId, source) in extraSources)
        {
            if (!categorySourceMap.TryGetValue(extraId, out var sourceInfo))
            {
                var cat = await _context.ItemCategories.FindAsync(extraId);
                sourceInfo = new CategorySourceInfo
                {
                    CategoryId = extraId,
                    CategoryName = cat?.Name ?? $"Category {extraId}",
                    Sources = new List<string>()
                };
                categorySourceMap[extraId] = sourceInfo;
            }
            // The label text also decides the flag, so renaming "Direct Assignment" means changing
            // it both here and where extraSources is built.
            if (source == "Direct Assignment")
            {
                sourceInfo.IsFromDirectAssignment = true;
            }
            sourceInfo.Sources.Add(source);
        }

        // 3. Check for ancestor categories that will be inherited
        var baseCategoryIds = categorySourceMap.Keys.ToHashSet();
        // Ancestors are computed from every entry found so far. An ancestor that is already an
        // entry keeps its own sources and gets no ancestor flag.
        var ancestorCategoryIds = await GetAncestorCategoryIdsAsync(baseCategoryIds);

        foreach (var ancestorId in ancestorCategoryIds)
        {
            if (!categorySourceMap.ContainsKey(ancestorId))
            {
                var cat = await _context.ItemCategories.FindAsync(ancestorId);
                categorySourceMap[ancestorId] = new CategorySourceInfo
                {
                    CategoryId = ancestorId,
                    CategoryName = cat?.Name ?? $"Category {ancestorId}",
                    Sources = new List<string> { "Ancestor of assigned category" },
                    IsAncestorCategory = true
                };
            }
        }

        // Ancestor entries have a single source with IsAncestorCategory set; other entries can
        // carry several flags and sources at once.
        return categorySourceMap.Values.ToList();
    }
}
