using Flex.Models;

namespace Flex.ViewModels.Api.V1.Categories;

/// <summary>One category in <c>/api/v1/categories</c>.</summary>
public sealed class CategoryDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ParentCategoryId { get; set; }
    public bool IsTemplateBuilderCategory { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>Body of <c>POST /api/v1/categories</c>; parentCategoryId 0 means top level.</summary>
public sealed class CreateCategoryApiRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? ParentCategoryId { get; set; }
}

/// <summary>Body of <c>PATCH /api/v1/categories/{id}</c>; a null field is left unchanged.</summary>
public sealed class UpdateCategoryApiRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? ParentCategoryId { get; set; }
}

/// <summary>Answer of <c>DELETE /api/v1/categories/{id}</c>.</summary>
public sealed record CategoryDeletedResponse(int Id, int ReassignedTemplateCount, int RemovedAssignmentCount);

/// <summary>The categories of one item in <c>/api/v1/items/{id}/categories</c>.</summary>
public sealed record ItemCategoriesResponse(
    int ItemId,
    int? PrimaryCategoryId,
    IReadOnlyList<int> DirectCategoryIds,
    IReadOnlyList<ItemCategoryMembershipDto> Categories);

/// <summary>One category of an item; IsDirect is true for the item's own assignments.</summary>
public sealed record ItemCategoryMembershipDto(
    int Id,
    string Name,
    int? ParentCategoryId,
    bool IsDirect,
    bool IsTemplateBuilderCategory);

/// <summary>The full property set of a category, own and inherited.</summary>
public sealed record CategoryPropertiesResponse(int CategoryId, IReadOnlyList<CategoryPropertyDto> Properties);

public sealed class CategoryPropertyDto
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public PropertyDataType DataType { get; set; }
    public string DefaultValue { get; set; } = string.Empty;
    public IReadOnlyList<string> Options { get; set; } = [];
    public bool IsRequired { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsInherited { get; set; }
    public bool OverridesParent { get; set; }
}

/// <summary>Body of <c>POST /api/v1/categories/{id}/properties</c>.</summary>
public sealed class CreateCategoryPropertyApiRequest
{
    public string Name { get; set; } = string.Empty;
    public PropertyDataType? DataType { get; set; }
    public string? DefaultValue { get; set; }
    public IReadOnlyList<string>? Options { get; set; }
    public bool? IsRequired { get; set; }
    public int? DisplayOrder { get; set; }
}

/// <summary>Body of <c>PATCH /api/v1/categories/{id}/properties/{propertyId}</c>; a null field is left unchanged.</summary>
public sealed class UpdateCategoryPropertyApiRequest
{
    public string? Name { get; set; }
    public PropertyDataType? DataType { get; set; }
    public string? DefaultValue { get; set; }
    public IReadOnlyList<string>? Options { get; set; }
    public bool? IsRequired { get; set; }
    public int? DisplayOrder { get; set; }
}
