using System.Text.Json.Serialization;
using Flex.Models;

namespace Flex.ViewModels.Requests;

/// <summary>
/// Input models for the coded-calculation workshop's JSON endpoints. Each DTO
/// maps 1:1 onto the request body the calculations view consumes; behavior
/// (validation, auto-create, enqueue) lives in ICalculationWorkshopService,
/// which returns a CalculationEditResult (see ViewModels/Jobs).
/// </summary>
public class AddPropertyReferenceRequest
{
    /// <summary>
    /// Calculation whose expression gets the reference inserted.
    /// </summary>
    public int CalculationId { get; set; }
    public int ReferencedPropertyId { get; set; }
    public PropertyReferenceDirection Direction { get; set; }
    /// <summary>
    /// Replaced by the reference when there is a selection.
    /// </summary>
    public string? SelectedText { get; set; }
    /// <summary>
    /// Used to place the reference when no selection range is given.
    /// </summary>
    public int? CursorPosition { get; set; }
    public int? SelectionStart { get; set; }
    public int? SelectionEnd { get; set; }
    /// <summary>
    /// The expression as the editor currently holds it, sent so the insert works on unsaved text.
    /// </summary>
    public string CurrentExpression { get; set; } = string.Empty;
    // The editor's add-reference call (Calculations/AddPropertyReference) names the referenced
    // property by PropertyId or, for a template calculation, TemplatePropertyId.
    public int? PropertyId { get; set; }
    public int? TemplatePropertyId { get; set; }
    public int? ResolvedId { get; set; }
    public string? PropertyRefId { get; set; }
    public int? OrderIndex { get; set; }
    public string? HierarchyPath { get; set; }
    public bool IsInstanceReference { get; set; }
    public bool UsePrevious { get; set; }
    public bool UseInitialCount { get; set; }
}

public class ChangePropertyValueRequest
{
    public int PropertyId { get; set; }
    /// <summary>
    /// Null clears the value.
    /// </summary>
    public string? NewValue { get; set; }
}

public class ChangeItemNameRequest
{
    public int ItemId { get; set; }
    public string NewName { get; set; } = string.Empty;
}

public class ChangeItemDescriptionRequest
{
    public int ItemId { get; set; }
    public string NewDescription { get; set; } = string.Empty;
}

public class ChangeItemParentRequest
{
    public int ItemId { get; set; }
    /// <summary>
    /// Null detaches the item from its parent.
    /// </summary>
    public int? NewParentItemId { get; set; }
}

public class ApplyCategoryToItemRequest
{
    public int ItemId { get; set; }
    public int CategoryId { get; set; }
    /// <summary>
    /// When false, properties the item already has keep their values.
    /// </summary>
    public bool OverrideExistingProperties { get; set; }
}

public class UpdatePropertyDataTypeRequest
{
    public int PropertyId { get; set; }
    public PropertyDataType NewDataType { get; set; }
}

public class UpdatePropertyNameRequest
{
    public int PropertyId { get; set; }
    /// <summary>
    /// The item is sent along with the property to identify the context of the rename.
    /// </summary>
    public int ItemId { get; set; }
    public string NewName { get; set; } = string.Empty;
}

/// <summary>Options arrive as a raw JSON array of strings; pipe padding is added server-side.</summary>
public class UpdatePropertyOptionsRequest
{
    public int PropertyId { get; set; }
    /// <summary>
    /// A JSON array text, not pipe-delimited; the pipes are added on the server.
    /// </summary>
    public string? NewOptions { get; set; }
}
