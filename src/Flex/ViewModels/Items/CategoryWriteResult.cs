using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>
/// Terminal outcome of a category write.
/// </summary>
public sealed class CategoryWriteResult
{
    public const string NotFoundMessage = "Category not found";
    public const string NameRequiredMessage = "Name is required";
    /// <summary>
    /// The 100 and 2000 are part of fixed message text. Changing a length limit means changing
    /// these strings to match.
    /// </summary>
    public const string NameTooLongMessage = "Name must be 100 characters or fewer.";
    public const string DescriptionTooLongMessage = "Description must be 2000 characters or fewer.";
    public const string DuplicateNameMessage = "A category with this name already exists under the same parent.";
    public const string InvalidParentMessage = "Invalid parent category";
    public const string CircularParentMessage = "Cannot set parent to a descendant category";
    public const string SystemEditMessage = "System categories cannot be edited.";
    public const string SystemDeleteMessage = "System categories cannot be deleted.";
    public const string TemplateBuilderMessage = "Cannot edit Template Builder-generated categories directly";
    public const string TemplateBuilderDeleteMessage = "Template Builder-generated categories are removed by deleting their Template Builder.";
    public const string HasChildrenMessage = "Cannot delete category with child categories. Please move or delete child categories first.";

    /// <summary>Ok = success. Invalid = validation failure. Conflict = policy rejection.</summary>
    public CategoryWriteStatus Status { get; init; }

    /// <summary>True when Status is Ok.</summary>
    public bool Success => Status == CategoryWriteStatus.Ok;

    /// <summary>Specific category problem.</summary>
    public CategoryWriteProblem Problem { get; init; }

    /// <summary>User-facing message.</summary>
    public string? Message { get; init; }

    /// <summary>Affected field for validation failures.</summary>
    public string? Field { get; init; }

    /// <summary>Returned category on success.</summary>
    public ItemCategory? Category { get; init; }

    /// <summary>Recomputed level on success.</summary>
    public int Level { get; init; }

    /// <summary>True when a successful edit changed the category hierarchy.</summary>
    public bool HierarchyChanged { get; init; }

    /// <summary>Number of templates reassigned by a successful delete.</summary>
    public int ReassignedTemplateCount { get; init; }

    /// <summary>Number of Template Builder assignments removed by a delete.</summary>
    public int RemovedAssignmentCount { get; init; }

    /// <summary>
    /// The properties are init-only and this is not a record, so a result built here cannot later
    /// gain Level, HierarchyChanged or the counts. To report those, build the result with an object
    /// initializer instead.
    /// </summary>
    public static CategoryWriteResult Ok(ItemCategory category) => new()
    {
        Status = CategoryWriteStatus.Ok,
        Category = category
    };

    /// <summary>
    /// NotFound has a status of its own rather than Invalid or Conflict, carries the fixed
    /// NotFoundMessage and never sets Field.
    /// </summary>
    public static CategoryWriteResult NotFound() => new()
    {
        Status = CategoryWriteStatus.NotFound,
        Problem = CategoryWriteProblem.NotFound,
        Message = NotFoundMessage
    };

    /// <summary>
    /// Field is required here, so every validation failure points at an input. Conflict leaves it
    /// optional.
    /// </summary>
    public static CategoryWriteResult Invalid(
        CategoryWriteProblem problem, string message, string field) => new()
    {
        Status = CategoryWriteStatus.Invalid,
        Problem = problem,
        Message = message,
        Field = field
    };

    /// <summary>
    /// Field defaults to null because a policy rejection usually concerns the whole category rather
    /// than one input.
    /// </summary>
    public static CategoryWriteResult Conflict(
        CategoryWriteProblem problem, string message, string? field = null) => new()
    {
        Status = CategoryWriteStatus.Conflict,
        Problem = problem,
        Message = message,
        Field = field
    };
}

/// <summary>One row of a category parent change request.</summary>
public sealed class CategoryParentChange
{
    /// <summary>
    /// The category being moved. A row whose parent ends up unchanged is not counted in
    /// ChangedCount.
    /// </summary>
    public int CategoryId { get; set; }

    /// <summary>Null sets the category to the root.</summary>
    public int? ParentCategoryId { get; set; }
}

/// <summary>Outcome of applying a set of category parent changes.</summary>
public sealed class CategoryHierarchyResult
{
    /// <summary>Rows whose parent actually changed.</summary>
    public int ChangedCount { get; init; }

    /// <summary>Templates updated as a result.</summary>
    public int UpdatedTemplateCount { get; init; }

    /// <summary>Inventory items updated as a result.</summary>
    public int UpdatedItemCount { get; init; }
}
