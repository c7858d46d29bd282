using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>
/// One property to add to a category.
/// </summary>
public sealed class CategoryPropertyInput
{
    public string PropertyName { get; set; }
    public string? DefaultValue { get; set; }
    /// <summary>
    /// DataType, IsRequired and DisplayOrder are nullable, so an omitted value can be told apart
    /// from an explicit false or zero.
    /// </summary>
    public PropertyDataType? DataType { get; set; }
    public bool? IsRequired { get; set; }
    public int? DisplayOrder { get; set; }
    /// <summary>The property's option list.</summary>
    public IReadOnlyList<string>? OptionList { get; set; }
    /// <summary>Singular alias for <see cref="OptionList"/>.</summary>
    public string? Options { get; set; }
    public bool OverridesParentProperty { get; set; }
    public string? ValidationPattern { get; set; }
    public bool Strict { get; set; }
}

/// <summary>
/// Result of adding a property to a category.
/// </summary>
public sealed class CategoryPropertyWriteResult
{
    public const string DuplicateNameMessage = "A property with this name already exists in this category.";
    public const string CategoryNotFoundMessage = "Category not found";
    public const string PropertyNotFoundMessage = "Property not found";

    public CategoryPropertyWriteStatus Status { get; init; }
    public bool Success => Status == CategoryPropertyWriteStatus.Success;
    public string? Message { get; init; }
    public string? Field { get; init; }
    public Flex.Models.CategoryProperty? Property { get; init; }

    /// <summary>
    /// Message and Field stay null on success.
    /// </summary>
    public static CategoryPropertyWriteResult Ok(Flex.Models.CategoryProperty property) => new()
    {
        Status = CategoryPropertyWriteStatus.Success,
        Property = property
    };

    /// <summary>
    /// The message is passed in, so one status serves both CategoryNotFoundMessage and
    /// PropertyNotFoundMessage. Field stays null.
    /// </summary>
    public static CategoryPropertyWriteResult NotFound(string message) => new()
    {
        Status = CategoryPropertyWriteStatus.NotFound,
        Message = message
    };

    /// <summary>
    /// Field names the offending input for the caller to highlight.
    /// </summary>
    public static CategoryPropertyWriteResult Invalid(string message, string field) => new()
    {
        Status = CategoryPropertyWriteStatus.Invalid,
        Message = message,
        Field = field
    };

    /// <summary>
    /// A duplicate reports Conflict, not Invalid, and always names the lowercase field "name".
    /// </summary>
    public static CategoryPropertyWriteResult Duplicate() => new()
    {
        Status = CategoryPropertyWriteStatus.Conflict,
        Message = DuplicateNameMessage,
        Field = "name"
    };
}

/// <summary>Which of the <see cref="CategoryPropertyWriteResult"/> factories produced the result.</summary>
public enum CategoryPropertyWriteStatus { Success, NotFound, Invalid, Conflict }

/// <summary>
/// A category property together with whether the category has it itself
/// or inherits it from an ancestor.
/// </summary>
public sealed class EffectiveCategoryProperty
{
    /// <summary>
    /// Must be set in the initializer. The null! default only silences the nullable warning, and
    /// the value is otherwise null.
    /// </summary>
    public Flex.Models.CategoryProperty Property { get; init; } = null!;
    public bool IsInherited { get; init; }
}
