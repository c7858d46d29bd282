/*
 * Serves a versioned HTTP API over an organization's item categories, the properties defined on
 * each category, and the categories assigned to individual items. Reads for the category list and
 * single category query the database directly through Scoped, which limits rows to the caller's
 * organization and hides system categories. Every write first resolves the acting user, then hands
 * the work to the category management or category property service, and turns the service's status
 * into an HTTP result. The property and assignment endpoints re-read the whole set after a
 * successful write, so the response shows the state after the change. Every action needs the
 * ViewInventory policy, and writes also need ManageInventory.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Api;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Categories;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

[Route("api/v1/categories")]
[Authorize(Policy = "ViewInventory")]
public sealed class CategoriesController : ApiV1ControllerBase
{
    /// <summary>
    /// Fixed detail texts for 404 problems; FromResultAsync chooses between the category and
    /// property texts by inspecting the service's message.
    /// </summary>
    private const string CategoryNotFoundDetail = "The requested category does not exist.";
    private const string PropertyNotFoundDetail = "The requested property does not exist on this category.";
    private const string ItemNotFoundDetail = "The requested item does not exist.";

    /// <summary>
    /// Used only by Scoped for the direct read queries; every write goes through one of the two
    /// services below.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Reads and mutates category properties, including inherited ones, for the property endpoints.
    /// </summary>
    private readonly ICategoryPropertyService _properties;
    /// <summary>
    /// Creates, updates and deletes categories, and adds or removes them on items.
    /// </summary>
    private readonly ICategoryManagementService _categories;

    public CategoriesController(
        ApplicationDbContext db,
        ICategoryPropertyService properties,
        ICategoryManagementService categories)
    {
        _db = db;
        _properties = properties;
        _categories = categories;
    }

    [HttpGet]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<CategoryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<CategoryDto>>> List(
        [FromQuery] string? search,
        [FromQuery] int? parentCategoryId,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // Each filter is chained onto the Scoped query, so the organization limit and the
        // exclusion of system categories always apply.
        var query = Scoped();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both the term and the stored name are lowercased, so the match ignores case;
            // trimming first means a search of "  Tools " matches a category named "Power tools".
            var term = search.Trim().ToLower();
            query = query.Where(c => c.Name.ToLower().Contains(term));
        }

        // When parentCategoryId is absent, categories at every level of the tree are returned.
        if (parentCategoryId.HasValue)
        {
            // 0 selects the top-level categories.
            query = parentCategoryId.Value == 0
                ? query.Where(c => c.ParentCategoryId == null)
                : query.Where(c => c.ParentCategoryId == parentCategoryId.Value);
        }

        if (updatedSince.HasValue)
        {
            // A category that was never updated has a null UpdatedAt and falls back to CreatedAt,
            // so a category created after the given time still appears in an updatedSince listing.
            var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
            query = query.Where(c => (c.UpdatedAt ?? c.CreatedAt) >= since);
        }

        // SyncId is passed as the cursor key, and after and limit are handed through unchanged;
        // Map converts each entity into the response shape.
        return Paged(query, after, limit, c => c.SyncId, Map, ct);
    }

    [HttpGet("{id:int}")]
    [ProducesResponseType(typeof(CategoryDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CategoryDto>> Get(int id, CancellationToken ct)
    {
        // Because the lookup goes through Scoped, a category owned by another organization or a
        // system category gives the same 404 as an id that does not exist.
        var category = await Scoped().FirstOrDefaultAsync(c => c.Id == id, ct);
        return category is null
            ? NotFoundProblem(CategoryNotFoundDetail)
            : WithETag(Map(category));
    }

    [HttpPost]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<CategoryDto>> Create(
        [FromBody] CreateCategoryApiRequest request,
        CancellationToken ct)
    {
        // The actor is resolved before any service call and a failure result is returned as is;
        // past this check the actor is non-null, which the later actor! relies on.
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // A parentCategoryId of 0 is sent to the service as null, so 0 means a top-level category
        // here just as it does in the list filter.
        var result = await _categories.CreateAsync(new CategoryWriteInput
        {
            Name = request.Name,
            Description = request.Description,
            ParentCategoryId = request.ParentCategoryId == 0 ? null : request.ParentCategoryId,
            Strict = true
        }, actor!, ct);

        // The error mapper handles only failures, because a success needs the created category in
        // the body.
        if (!result.Success)
        {
            return FromCategoryResult(result);
        }

        // The Location header is built from the id the service assigned to the new category.
        return Created($"/api/v1/categories/{result.Category!.Id}", Map(result.Category));
    }

    [HttpPatch("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<CategoryDto>> Update(
        int id,
        [FromBody] UpdateCategoryApiRequest request,
        CancellationToken ct)
    {
        // An empty patch is rejected with 400 before the actor is resolved; the empty field name
        // reports the error against the request as a whole rather than one field.
        if (request.Name is null && request.Description is null && request.ParentCategoryId is null)
        {
            return FieldValidationProblem(
                string.Empty,
                "Provide at least one of name, description or parentCategoryId.",
                StatusCodes.Status400BadRequest);
        }

        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // SetParent lets the service tell an omitted parentCategoryId from an explicit 0: sending
        // 0 gives a null ParentCategoryId with SetParent true, while omitting it gives null with
        // SetParent false.
        var result = await _categories.UpdateAsync(id, new CategoryWriteInput
        {
            Name = request.Name,
            Description = request.Description,
            ParentCategoryId = request.ParentCategoryId == 0 ? null : request.ParentCategoryId,
            SetParent = request.ParentCategoryId.HasValue,
            Strict = true
        }, actor!, ct);

        return result.Success ? Ok(Map(result.Category!)) : FromCategoryResult(result);
    }

    [HttpDelete("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryDeletedResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<CategoryDeletedResponse>> Delete(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The success body reports how many templates were reassigned and how many item
        // assignments were removed, as counted by the service.
        var result = await _categories.DeleteAsync(id, actor!, strict: true, ct);

        return result.Success
            ? Ok(new CategoryDeletedResponse(id, result.ReassignedTemplateCount, result.RemovedAssignmentCount))
            : FromCategoryResult(result);
    }

    [HttpGet("/api/v1/items/{id:int}/categories")]
    [ProducesResponseType(typeof(ItemCategoriesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ItemCategoriesResponse>> ItemCategories(int id, CancellationToken ct)
    {
        // A null response means the service found no such item for the caller's organization.
        var response = await BuildItemCategoriesAsync(id, ct);
        return response is null ? NotFoundProblem(ItemNotFoundDetail) : WithETag(response);
    }

    [HttpPost("/api/v1/items/{id:int}/categories/{categoryId:int}")]
    [Idempotent]
    [ProducesResponseType(typeof(ItemCategoriesResponse), StatusCodes.Status200OK)]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemCategoriesResponse>> AssignToItem(
        int id,
        int categoryId,
        CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The service's status is mapped by FromAssignResultAsync, which rebuilds the item's full
        // category set after a successful assignment.
        var result = await _categories.AddToItemAsync(id, categoryId, actor!, ct);
        return await FromAssignResultAsync(id, result, ct);
    }

    [HttpDelete("/api/v1/items/{id:int}/categories/{categoryId:int}")]
    [Idempotent]
    [ProducesResponseType(typeof(ItemCategoriesResponse), StatusCodes.Status200OK)]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ItemCategoriesResponse>> RemoveFromItem(
        int id,
        int categoryId,
        CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Removal shares the same mapper, so the caller gets the item's remaining categories in
        // the response.
        var result = await _categories.RemoveFromItemAsync(id, categoryId, actor!, ct);
        return await FromAssignResultAsync(id, result, ct);
    }

    [HttpGet("{id:int}/properties")]
    [ProducesResponseType(typeof(CategoryPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<CategoryPropertiesResponse>> ListProperties(int id, CancellationToken ct)
    {
        // BuildAsync returns null when the category is not visible to the caller's organization,
        // which becomes a 404 here.
        var response = await BuildAsync(id, ct);
        return response is null ? NotFoundProblem(CategoryNotFoundDetail) : WithETag(response);
    }

    [HttpPost("{id:int}/properties")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryPropertiesResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<CategoryPropertiesResponse>> CreateProperty(
        int id,
        [FromBody] CreateCategoryPropertyApiRequest request,
        CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Maps API field names onto the service input; for example, Name becomes PropertyName and
        // Options becomes OptionList.
        var result = await _properties.AddAsync(id, new CategoryPropertyInput
        {
            PropertyName = request.Name,
            DataType = request.DataType,
            DefaultValue = request.DefaultValue,
            OptionList = request.Options,
            IsRequired = request.IsRequired,
            DisplayOrder = request.DisplayOrder,
            Strict = true
        }, actor!, ct);

        // created: true makes a success return 201 instead of 200.
        return await FromResultAsync(id, result, created: true, ct);
    }

    [HttpPatch("{id:int}/properties/{propertyId:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<CategoryPropertiesResponse>> UpdateProperty(
        int id,
        int propertyId,
        [FromBody] UpdateCategoryPropertyApiRequest request,
        CancellationToken ct)
    {
        // A field counts as present when it is non-null, so an explicit isRequired of false is a
        // valid one-field patch.
        var hasAnyField = request.Name is not null
            || request.DataType is not null
            || request.DefaultValue is not null
            || request.Options is not null
            || request.IsRequired is not null
            || request.DisplayOrder is not null;

        // As with category updates, an empty patch gets a 400 before the actor is resolved.
        if (!hasAnyField)
        {
            return FieldValidationProblem(
                string.Empty,
                "Provide at least one of name, dataType, defaultValue, options, isRequired or displayOrder.",
                StatusCodes.Status400BadRequest);
        }

        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        var result = await _properties.UpdateAsync(id, propertyId, new CategoryPropertyInput
        {
            PropertyName = request.Name,
            DataType = request.DataType,
            DefaultValue = request.DefaultValue,
            OptionList = request.Options,
            IsRequired = request.IsRequired,
            DisplayOrder = request.DisplayOrder,
            Strict = true
        }, actor!, ct);

        return await FromResultAsync(id, result, created: false, ct);
    }

    [HttpDelete("{id:int}/properties/{propertyId:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(CategoryPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<CategoryPropertiesResponse>> DeleteProperty(
        int id,
        int propertyId,
        CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Deleting returns the remaining property set with 200, not an empty body.
        var result = await _properties.DeleteAsync(id, propertyId, actor!, strict: true, ct);
        return await FromResultAsync(id, result, created: false, ct);
    }

    /// <summary>
    /// Maps a mutation result onto its HTTP outcome, returning the refreshed
    /// property set whenever the mutation actually changed something.
    /// </summary>
    private async Task<ActionResult<CategoryPropertiesResponse>> FromResultAsync(
        int id,
        CategoryPropertyWriteResult result,
        bool created,
        CancellationToken ct)
    {
        // Turns a property write status into an HTTP result; only Success reads the database
        // again.
        switch (result.Status)
        {
            case CategoryPropertyWriteStatus.Success:
            {
                // The property set is rebuilt after the write; a null here means the category
                // could not be read back after the service reported success, which is reported as
                // a server error rather than a 404.
                var response = await BuildAsync(id, ct);
                if (response is null)
                {
                    return ServerErrorProblem();
                }

                // The Location header of a create points to the category's property collection,
                // not to the single new property, and the body is the whole set.
                return created
                    ? Created($"/api/v1/categories/{id}/properties", response)
                    : Ok(response);
            }

            case CategoryPropertyWriteStatus.NotFound:
                // Only the exact message "Category not found" selects the category text; any other
                // NotFound message is reported as a missing property.
                return NotFoundProblem(
                    result.Message == "Category not found" ? CategoryNotFoundDetail : PropertyNotFoundDetail);

            // Without a service message, a conflict is reported as a duplicate property name.
            case CategoryPropertyWriteStatus.Conflict:
                return ConflictProblem(result.Message ?? "A property with this name already exists in this category.");

            // Every remaining status becomes a 422 tied to the field the service named, or to the
            // whole request when it named none.
            default:
                return FieldValidationProblem(
                    result.Field ?? string.Empty,
                    result.Message ?? "The property is not valid.",
                    StatusCodes.Status422UnprocessableEntity);
        }
    }

    /// <summary>
    /// Maps a category mutation result onto an HTTP error. Callers handle the
    /// success path themselves because it returns a fuller response shape.
    /// </summary>
    private ActionResult FromCategoryResult(CategoryWriteResult result) => result.Status switch
    {
        CategoryWriteStatus.NotFound => NotFoundProblem(CategoryNotFoundDetail),

        CategoryWriteStatus.Conflict => ConflictProblem(
            result.Message ?? "The category conflicts with the current category tree."),

        _ when result.Problem is
            CategoryWriteProblem.TemplateBuilderCategory or
            CategoryWriteProblem.HasReferencingItems => ConflictProblem(
                result.Message ?? "This category cannot be changed."),

        _ => FieldValidationProblem(
            result.Field ?? string.Empty,
            result.Message ?? "The category is not valid.",
            StatusCodes.Status422UnprocessableEntity)
    };

    /// <summary>
    /// Maps an item category assignment result onto its HTTP outcome,
    /// returning the refreshed set whenever the assignment changed.
    /// </summary>
    private async Task<ActionResult<ItemCategoriesResponse>> FromAssignResultAsync(
        int id,
        ItemCategoryAssignResult result,
        CancellationToken ct) => result.Status switch
        {
            ItemCategoryAssignStatus.Ok
                => await BuildItemCategoriesAsync(id, ct) is { } response
                    ? Ok(response)
                    : ServerErrorProblem(),

            ItemCategoryAssignStatus.ItemNotFound
                => NotFoundProblem(ItemNotFoundDetail),

            ItemCategoryAssignStatus.CategoryNotFound
                => NotFoundProblem(CategoryNotFoundDetail),

            _ => FieldValidationProblem(
                "categoryId",
                result.Message ?? "This category cannot be assigned.",
                StatusCodes.Status422UnprocessableEntity)
        };

    /// <summary>
    /// Reads the item's category set through the service, limited to the caller's organization, and
    /// flattens it into the response; null means the item was not found.
    /// </summary>
    private async Task<ItemCategoriesResponse?> BuildItemCategoriesAsync(int id, CancellationToken ct)
    {
        var set = await _categories.GetItemCategoriesAsync(id, OrganizationId, ct);
        if (set is null)
        {
            return null;
        }

        // A hash set makes each membership check constant time instead of scanning the direct id
        // list once per category.
        var assigned = set.DirectCategoryIds.ToHashSet();

        // Categories in set.Categories that are not among the direct ids are returned with the
        // assigned flag false; the last flag is true whenever the category has a
        // TemplateBuilderId.
        return new ItemCategoriesResponse(
            set.ItemId,
            set.PrimaryCategoryId,
            set.DirectCategoryIds,
            set.Categories
                .Select(c => new ItemCategoryMembershipDto(
                    c.Id,
                    c.Name,
                    c.ParentCategoryId,
                    assigned.Contains(c.Id),
                    c.TemplateBuilderId.HasValue))
                .ToList());
    }

    /// <summary>
    /// Builds the full property set for a category, or <c>null</c> when the
    /// category is not visible to the caller's organization.
    /// </summary>
    private async Task<CategoryPropertiesResponse?> BuildAsync(int id, CancellationToken ct)
    {
        // The service returns each property with an IsInherited flag, so the list can include
        // properties defined on ancestor categories as well as the category's own.
        var properties = await _properties.GetPropertiesAsync(id, OrganizationId, ct);
        if (properties is null)
        {
            return null;
        }

        // A null DefaultValue is sent as an empty string, and options are parsed only for data
        // types that TemplatePropertyRules says carry options; for any other type the list is
        // empty.
        return new CategoryPropertiesResponse(
            id,
            properties.Select(e => new CategoryPropertyDto
            {
                Id = e.Property.Id,
                CategoryId = e.Property.CategoryId,
                Name = e.Property.PropertyName,
                DataType = e.Property.DataType,
                DefaultValue = e.Property.DefaultValue ?? string.Empty,
                Options = TemplatePropertyRules.HasOptions(e.Property.DataType)
                    ? TemplatePropertyRules.ParseOptions(e.Property.Options)
                    : [],
                IsRequired = e.Property.IsRequired,
                DisplayOrder = e.Property.DisplayOrder,
                IsInherited = e.IsInherited,
                OverridesParent = e.Property.OverridesParentProperty
            }).ToList());
    }

    /// <summary>
    /// Base query for the direct reads: read-only, because nothing read here is saved, and limited
    /// to the caller's organization with system categories excluded.
    /// </summary>
    private IQueryable<ItemCategory> Scoped()
    {
        // OrganizationId is copied into a local so the query expression holds a plain value
        // instead of reading the controller property when the query is translated.
        var organizationId = OrganizationId;

        return _db.ItemCategories.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && !c.IsSystemCategory);
    }

    /// <summary>
    /// Converts an entity into the API shape; IsTemplateBuilderCategory is true exactly when
    /// TemplateBuilderId has a value, and UpdatedAt stays null for a category that was never
    /// updated.
    /// </summary>
    private static CategoryDto Map(ItemCategory c) => new()
    {
        Id = c.Id,
        SyncId = c.SyncId,
        Name = c.Name,
        Description = c.Description,
        ParentCategoryId = c.ParentCategoryId,
        IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
        CreatedAt = c.CreatedAt,
        UpdatedAt = c.UpdatedAt
    };
}
