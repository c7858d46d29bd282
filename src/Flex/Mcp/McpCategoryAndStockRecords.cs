/*
 * Declares immutable positional records that carry the results of category and stock operations;
 * as records, they compare by value rather than by reference.
 */
using Microsoft.EntityFrameworkCore;
namespace Flex.Mcp;

#region Supporting DTOs and Result Types

public sealed record McpCategoryProperties(
    int CategoryId,
    IReadOnlyList<McpCategoryProperty> Properties);

public sealed record McpCategoryDeleted(
    int Id,
    int ReassignedItemCount,
    int RemovedAssignmentCount);

/// <summary>
/// PrimaryCategoryId is nullable, so an item can be returned with no primary category.
/// </summary>
public sealed record McpItemCategories(
    int ItemId,
    int? PrimaryCategoryId,
    IReadOnlyList<int> AssignedCategoryIds,
    IReadOnlyList<McpItemCategoryMembership> Categories);

public sealed record McpItemCategoryMembership(
    int Id,
    string Name,
    int? ParentCategoryId,
    bool IsAssigned,
    bool IsTemplateBuilderCategory);

/// <summary>
/// The destination fields are nullable, so a change may name only the source location.
/// </summary>
public sealed record McpStockChange(
    int ItemId,
    string Message,
    int Units,
    int LocationId,
    string LocationName,
    int? DestinationLocationId,
    string? DestinationLocationName,
    decimal TotalOnHand,
    IReadOnlyList<McpItemLocationStock> StockByLocation);

#endregion
