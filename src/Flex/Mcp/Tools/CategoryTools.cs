/*
 * Exposes item categories, their property definitions and the categories assigned to items as MCP
 * tools, always scoped to the caller's organization. Each tool first checks a permission on the
 * caller context: ViewInventory for reads, ManageInventory for writes. Write tools then resolve
 * the acting user and hand the work to the category-management or category-property service with
 * Strict set. A failed service result becomes an McpException. A successful one is answered by
 * reading the current state again, so replies show what is stored after the change. Listing alone
 * queries the database directly and pages through McpPaging, keyed on SyncId.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Tools over item categories, their properties and the categories assigned to items.
/// </summary>
[McpServerToolType]
public sealed class CategoryTools(
    ApplicationDbContext db,
    IMcpCallerContext caller,
    ICategoryPropertyService properties,
    ICategoryManagementService categories)
{
    [McpServerTool(Name = "list_categories", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's item categories (id, name, description, parentCategoryId), one page at a "
        + "time. Categories are flat with parentCategoryId; nest them yourself. An item's categoryId points here. "
        + "Requires ViewInventory.")]
    public Task<McpPage<McpCategory>> ListCategories(
        [Description("Optional case-insensitive name filter, e.g. \"lum\".")] string? search = null,
        [Description("Optional: only direct children of this category id; 0 for top-level categories only.")] int? parentCategoryId = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewInventory");
        var organizationId = caller.OrganizationId;
        // Rows of other organizations and system categories are dropped before any filter or
        // paging. AsNoTracking fits because rows are only projected into McpCategory, never
        // changed.
        var query = db.ItemCategories.AsNoTracking().Where(c => c.OrganizationId == organizationId && !c.IsSystemCategory);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowercased, so the match ignores case. For example, a search of " Lum
            // " becomes "lum" and matches "Lumber" as well as "Illuminated", since Contains
            // matches anywhere in the name.
            var term = search.Trim().ToLower();
            query = query.Where(c => c.Name.ToLower().Contains(term));
        }
        if (parentCategoryId is not null)
        {
            // 0 stands for top level and maps to a null ParentCategoryId; any other id keeps only
            // direct children, so grandchildren of that category are not returned.
            query = parentCategoryId.Value == 0
                ? query.Where(c => c.ParentCategoryId == null)
                : query.Where(c => c.ParentCategoryId == parentCategoryId.Value);
        }

        // after is the cursor from the previous page and limit the page size; validating and
        // applying them is left to McpPaging. The fifth McpCategory field is true exactly when
        // TemplateBuilderId has a value, which is how Template Builder-generated categories are
        // flagged to the caller.
        return McpPaging.PageAsync(query, after, limit, c => c.SyncId,
            c => new McpCategory(c.Id, c.Name, c.Description, c.ParentCategoryId,
                c.TemplateBuilderId.HasValue, c.CreatedAt, c.UpdatedAt),
            ct);
    }

    [McpServerTool(Name = "create_category", ReadOnly = false, OpenWorld = false)]
    [Description("Create an item category, as \"New Category\" on the Item Categories page. Requires ManageInventory. Name "
        + "1-100 characters, unique among the categories with the same parent (case-insensitive). The parent must be "
        + "one of the organization's categories that is not Template Builder-generated (isTemplateBuilderCategory = false). "
        + "The new category has no properties - add them with add_category_property. Returns the category as "
        + "list_categories does.")]
    public async Task<McpCategory> CreateCategory(
        [Description("Category name, 1-100 characters, e.g. \"Hardwood\".")] string name,
        [Description("Optional description, at most 2000 characters.")] string? description = null,
        [Description("Optional parent category id from list_categories; omit or 0 for a top-level category.")] int? parentCategoryId = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        // The actor is fetched only after the permission check passes, and is passed to the
        // service for the write.
        var actor = await caller.RequireActorAsync(ct);
        // ParentCategoryId 0 is turned into null, so passing 0 and omitting the argument both
        // create a top-level category.
        var result = await categories.CreateAsync(new CategoryWriteInput
        {
            Name = name,
            Description = description,
            ParentCategoryId = parentCategoryId is 0 ? null : parentCategoryId,
            Strict = true
        }, actor, ct);
        // ToCategory throws on any failed status, so a result reaching the caller is always a
        // created category.
        return ToCategory(result);
    }

    [McpServerTool(Name = "update_category", ReadOnly = false, OpenWorld = false)]
    [Description("Rename, re-describe or move an item category; only the arguments you pass change. Requires "
        + "ManageInventory. Same rules as create_category. Moving (parentCategoryId; 0 = top level) is refused when the "
        + "new parent is the category itself or one of its descendants, and recalculates every item's inherited parent "
        + "categories. Template Builder-generated categories cannot be changed. Returns the category.")]
    public async Task<McpCategory> UpdateCategory(
        [Description("Category id from list_categories.")] int categoryId,
        [Description("Optional new name, 1-100 characters.")] string? name = null,
        [Description("Optional new description; \"\" clears it.")] string? description = null,
        [Description("Optional new parent category id; 0 moves it to the top level.")] int? parentCategoryId = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var actor = await caller.RequireActorAsync(ct);
        // A call with nothing to change is refused here, before the service is reached.
        if (name is null && description is null && parentCategoryId is null)
            throw new McpException("Pass at least one of name, description or parentCategoryId.");

        // SetParent tells "leave the parent alone" apart from "move to top level", which both give
        // a null ParentCategoryId. Omitted means SetParent false; 0 means null with SetParent
        // true; any other id means that parent with SetParent true.
        var result = await categories.UpdateAsync(categoryId, new CategoryWriteInput
        {
            Name = name,
            Description = description,
            ParentCategoryId = parentCategoryId is 0 ? null : parentCategoryId,
            SetParent = parentCategoryId is not null,
            Strict = true
        }, actor, ct);
        return ToCategory(result);
    }

    [McpServerTool(Name = "delete_category", ReadOnly = false, Destructive = true,
        OpenWorld = false)]
    [Description("Delete an item category, as on the Item Categories page. Requires ManageInventory. Only a category "
        + "without child categories can be deleted (move or delete those first); Template Builder-generated categories "
        + "(isTemplateBuilderCategory = true) cannot be deleted here - delete their Template Builder instead. Its "
        + "properties and item assignments go with it; items whose primary categoryId it was move to the organization's "
        + "default 'No Category'. Items keep the property values they already carry. Returns what changed.")]
    public async Task<McpCategoryDeleted> DeleteCategory(
        [Description("Category id from list_categories.")] int categoryId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var actor = await caller.RequireActorAsync(ct);
        // A failed delete throws with the same message mapping that create and update use.
        var result = await categories.DeleteAsync(categoryId, actor, true, ct);
        if (!result.Success) throw new McpException(CategoryFailure(result));

        // The reply echoes the deleted id with the two counts reported by the service, since the
        // category itself can no longer be read back.
        return new McpCategoryDeleted(categoryId, result.ReassignedTemplateCount, result.RemovedAssignmentCount);
    }

    // --- Item assignment ---

    [McpServerTool(Name = "get_item_categories", ReadOnly = true, OpenWorld = false)]
    [Description("List the categories an item is in: the ones assigned to it by hand (assignedCategoryIds, isAssigned), "
        + "their parent categories and those its Template Builder gives it, plus its primary categoryId. Requires "
        + "ViewInventory.")]
    public async Task<McpItemCategories> GetItemCategories(
        [Description("Item id from list_items.")] int itemId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewInventory");

        // Reading goes through ReadItemAsync, the same path the assign and remove tools use after
        // a change, so all three reply in one shape.
        return await ReadItemAsync(itemId, ct);
    }

    [McpServerTool(Name = "assign_item_category", ReadOnly = false, OpenWorld = false)]
    [Description("Assign a category to an item, as ticking it under Categories on the item's page; the item and its "
        + "inventory units also get the category's parent categories. Already assigned = no change. Requires "
        + "ManageInventory. The built-in 'No Category' and Template Builder-generated categories cannot be assigned by "
        + "hand; the primary categoryId is changed with update_item instead. Returns the item's categories.")]
    public async Task<McpItemCategories> AssignItemCategory(
        [Description("Item id from list_items.")] int itemId,
        [Description("Category id from list_categories.")] int categoryId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var actor = await caller.RequireActorAsync(ct);
        // The service reports refusals as a status instead of throwing; AssignResultAsync turns
        // that status into either the item's categories or an error.
        var result = await categories.AddToItemAsync(itemId, categoryId, actor, ct);

        return await AssignResultAsync(itemId, result, ct);
    }

    [McpServerTool(Name = "remove_item_category", ReadOnly = false, OpenWorld = false)]
    [Description("Remove a hand-assigned category from an item (one of get_item_categories' assignedCategoryIds). The "
        + "item's categories are recalculated: a parent stays while another assigned child needs it, Template Builder "
        + "categories always stay. Not assigned = no change. Requires ManageInventory. Returns the item's categories.")]
    public async Task<McpItemCategories> RemoveItemCategory(
        [Description("Item id from list_items.")] int itemId,
        [Description("Category id from assignedCategoryIds.")] int categoryId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var actor = await caller.RequireActorAsync(ct);
        var result = await categories.RemoveFromItemAsync(itemId, categoryId, actor, ct);

        // Removal shares the assignment result handling, so its error messages match those of
        // assign_item_category.
        return await AssignResultAsync(itemId, result, ct);
    }

    /// <summary>
    /// Shared by create and update; it builds the same fields as the ListCategories projection, so
    /// a written category looks exactly like its list row.
    /// </summary>
    private static McpCategory ToCategory(CategoryWriteResult result)
    {
        if (!result.Success) throw new McpException(CategoryFailure(result));

        // The null-forgiving operator relies on a successful result always carrying the category.
        var category = result.Category!;
        return new McpCategory(category.Id, category.Name, category.Description, category.ParentCategoryId,
            category.TemplateBuilderId.HasValue, category.CreatedAt, category.UpdatedAt);
    }

    /// <summary>
    /// NotFound always gets a fixed message, whatever the service put in Message. Any other failure
    /// passes the service's message through, or a generic sentence when that message is null.
    /// </summary>
    private static string CategoryFailure(CategoryWriteResult result) =>
        result.Status == CategoryWriteStatus.NotFound
            ? "The requested category does not exist."
            : result.Message ?? "The category could not be changed.";

    /// <summary>
    /// Only Ok leads to a fresh read of the item. ItemNotFound and CategoryNotFound get fixed
    /// messages, and every other status, such as a refused built-in or Template Builder category,
    /// uses the service message or a generic fallback.
    /// </summary>
    private async Task<McpItemCategories> AssignResultAsync(int itemId, ItemCategoryAssignResult result, CancellationToken ct) =>
        result.Status switch
        {
            ItemCategoryAssignStatus.Ok => await ReadItemAsync(itemId, ct),
            ItemCategoryAssignStatus.ItemNotFound => throw new McpException("The requested item does not exist."),
            ItemCategoryAssignStatus.CategoryNotFound => throw new McpException("The requested category does not exist."),
            _ => throw new McpException(result.Message ?? "This category cannot be assigned.")
        };

    private async Task<McpItemCategories> ReadItemAsync(int itemId, CancellationToken ct)
    {
        // The lookup is made with the caller's organization id; a null set is reported as a
        // missing item.
        var set = await categories.GetItemCategoriesAsync(itemId, caller.OrganizationId, ct)
                  ?? throw new McpException("The requested item does not exist.");
        // The hash set gives one membership test per listed category. isAssigned is true only for
        // hand-assigned ids. For example, with direct ids {5} and listed categories 5 and its
        // parent 2, category 5 is marked assigned and 2 is not.
        var assigned = set.DirectCategoryIds.ToHashSet();

        return new McpItemCategories(set.ItemId, set.PrimaryCategoryId, set.DirectCategoryIds,
            set.Categories.Select(c => new McpItemCategoryMembership(c.Id, c.Name, c.ParentCategoryId,
                assigned.Contains(c.Id), c.TemplateBuilderId.HasValue)).ToList());
    }

    [McpServerTool(Name = "get_category_properties", ReadOnly = true,
        OpenWorld = false)]
    [Description("List a category's properties - the custom fields items in it carry: its own plus those inherited from "
        + "parent categories (isInherited, with the defining categoryId), ordered by displayOrder, each with dataType, "
        + "defaultValue, options and isRequired. Requires ViewInventory.")]
    public async Task<McpCategoryProperties> GetCategoryProperties(
        [Description("Category id from list_categories (or an item's categoryId).")] int categoryId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewInventory");

        return await ReadAsync(categoryId, ct);
    }

    [McpServerTool(Name = "add_category_property", ReadOnly = false,
        OpenWorld = false)]
    [Description("Add a property (custom-field definition) to a category, as on its Manage Properties page. Items "
        + "created in or moved to the category afterwards get it; existing items are not changed. Requires "
        + "ManageInventory. Name 1-100 characters, unique in the category; Cost and Unit Price are reserved. The "
        + "default value must fit the data type (Number \"12.5\", Boolean \"true\"/\"false\", Date yyyy-MM-dd, "
        + "Dropdown/MultiSelect among the options). Returns the category's properties.")]
    public async Task<McpCategoryProperties> AddCategoryProperty(
        [Description("Category id from list_categories.")] int categoryId,
        [Description("Property name, 1-100 characters, e.g. \"Species\".")] string name,
        [Description("Optional data type: Text (default), Number, Date, Boolean, Dropdown or MultiSelect.")] string? dataType = null,
        [Description("Optional default value in the type's format.")] string? defaultValue = null,
        [Description("Optional options for Dropdown / MultiSelect, e.g. [\"Pine\", \"Oak\"] (no commas, no duplicates).")] List<string>? options = null,
        [Description("Optional: true marks the property required (default false).")] bool? isRequired = null,
        [Description("Optional sort position, 0 or more; omitted = last.")] int? displayOrder = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        // The dataType string goes through the parser shared with the item-property tools before
        // the actor is resolved.
        var type = ItemPropertyTools.ParseDataType(dataType);
        var actor = await caller.RequireActorAsync(ct);
        var result = await properties.AddAsync(categoryId, new CategoryPropertyInput
        {
            PropertyName = name,
            DataType = type,
            DefaultValue = defaultValue,
            OptionList = options,
            IsRequired = isRequired,
            DisplayOrder = displayOrder,
            Strict = true
        }, actor, ct);

        // Add, update and delete all finish in ResultAsync, which returns the category's whole
        // property list rather than the single property.
        return await ResultAsync(categoryId, result, ct);
    }

    [McpServerTool(Name = "update_category_property", ReadOnly = false,
        OpenWorld = false)]
    [Description("Change a property defined on this category (not an inherited one); only the arguments you pass change. "
        + "Requires ManageInventory. Same rules as add_category_property; options are dropped when the type leaves "
        + "Dropdown / MultiSelect, and the default must fit the resulting type. Items that already carry the property "
        + "keep their copy. Returns the category's properties.")]
    public async Task<McpCategoryProperties> UpdateCategoryProperty(
        [Description("Category id from list_categories.")] int categoryId,
        [Description("Property id from get_category_properties (isInherited = false).")] int propertyId,
        [Description("Optional new name, 1-100 characters.")] string? name = null,
        [Description("Optional new data type: Text, Number, Date, Boolean, Dropdown or MultiSelect.")] string? dataType = null,
        [Description("Optional new default value; \"\" clears it.")] string? defaultValue = null,
        [Description("Optional full replacement option list for Dropdown / MultiSelect; [] clears it.")] List<string>? options = null,
        [Description("Optional: true = required, false = optional.")] bool? isRequired = null,
        [Description("Optional new sort position, 0 or more.")] int? displayOrder = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var type = ItemPropertyTools.ParseDataType(dataType);
        var actor = await caller.RequireActorAsync(ct);
        // The parsed type is checked rather than the raw string, so an update with nothing to
        // change is refused before the service call.
        if (name is null && type is null && defaultValue is null && options is null && isRequired is null
            && displayOrder is null)
            throw new McpException(
                "Pass at least one of name, dataType, defaultValue, options, isRequired or displayOrder.");

        // Null fields are passed through as given, and the tool description promises that only the
        // passed arguments change.
        var result = await properties.UpdateAsync(categoryId, propertyId, new CategoryPropertyInput
        {
            PropertyName = name,
            DataType = type,
            DefaultValue = defaultValue,
            OptionList = options,
            IsRequired = isRequired,
            DisplayOrder = displayOrder,
            Strict = true
        }, actor, ct);

        return await ResultAsync(categoryId, result, ct);
    }

    [McpServerTool(Name = "delete_category_property", ReadOnly = false, Destructive = true,
        OpenWorld = false)]
    [Description("Delete a property defined on this category (as on its Manage Properties page). Items that already "
        + "carry the property keep it. Requires ManageInventory. Returns the category's remaining properties.")]
    public async Task<McpCategoryProperties> DeleteCategoryProperty(
        [Description("Category id from list_categories.")] int categoryId,
        [Description("Property id from get_category_properties (isInherited = false).")] int propertyId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        var actor = await caller.RequireActorAsync(ct);
        // Like the other property writes, the result goes to ResultAsync for error mapping and a
        // fresh listing.
        var result = await properties.DeleteAsync(categoryId, propertyId, actor, true, ct);

        return await ResultAsync(categoryId, result, ct);
    }

    private async Task<McpCategoryProperties> ResultAsync(int categoryId, CategoryPropertyWriteResult result,
        CancellationToken ct)
    {
        // NotFound covers both a missing category and a missing property. The two are told apart
        // only by an exact comparison with the text "Category not found"; any other NotFound
        // message is reported as a missing property. Other failures use the service message or a
        // generic sentence.
        if (!result.Success)
            throw new McpException(result.Status == CategoryPropertyWriteStatus.NotFound
                ? (result.Message == "Category not found" ? "The requested category does not exist."
                    : "The requested property does not exist on this category.")
                : result.Message ?? "The property could not be changed.");

        // Reading again after success shows inherited entries and the current display order, which
        // the write result alone does not give.
        return await ReadAsync(categoryId, ct);
    }

    private async Task<McpCategoryProperties> ReadAsync(int categoryId, CancellationToken ct)
    {
        // The lookup is scoped to the caller's organization; a null listing is reported as a
        // missing category.
        var listing = await properties.GetPropertiesAsync(categoryId, caller.OrganizationId, ct)
                      ?? throw new McpException("The requested category does not exist.");

        // Listing order is kept as the service returns it. DataType is sent as its enum name, and
        // a null default becomes an empty string. Options are parsed only for types that have
        // options; any other type gets an empty list, whatever Options holds.
        return new McpCategoryProperties(categoryId,
            listing.Select(e => new McpCategoryProperty(e.Property.Id, e.Property.CategoryId, e.Property.PropertyName,
                e.Property.DataType.ToString(), e.Property.DefaultValue ?? string.Empty,
                TemplatePropertyRules.HasOptions(e.Property.DataType)
                    ? TemplatePropertyRules.ParseOptions(e.Property.Options)
                    : [],
                e.Property.IsRequired, e.Property.DisplayOrder, e.IsInherited, e.Property.OverridesParentProperty))
                .ToList());
    }
}
