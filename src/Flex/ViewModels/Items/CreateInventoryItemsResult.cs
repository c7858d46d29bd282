using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>
/// Status gives the HTTP mapping, and Response is the body returned for every status, failures
/// included.
/// </summary>
public sealed class CreateInventoryItemsResult
{
    public MaterializationResultStatus Status { get; set; }
    /// <summary>
    /// Defaults to a new empty response, so it is never null.
    /// </summary>
    public CreateInventoryItemsResponse Response { get; set; } = new();

    public static CreateInventoryItemsResult Ok(CreateInventoryItemsResponse r) => new() { Status = MaterializationResultStatus.Ok, Response = r };
    /// <summary>
    /// NotFound still carries a full response, letting the client show Message and Errors.
    /// </summary>
    public static CreateInventoryItemsResult NotFound(CreateInventoryItemsResponse r) => new() { Status = MaterializationResultStatus.NotFound, Response = r };
    /// <summary>
    /// Any of the three statuses can carry a Success flag in the body that the factory does not
    /// check.
    /// </summary>
    public static CreateInventoryItemsResult BadRequest(CreateInventoryItemsResponse r) => new() { Status = MaterializationResultStatus.BadRequest, Response = r };
}

/// <summary>
/// Has no NotFound factory, unlike the single-template result above: only Ok and BadRequest are
/// produced here.
/// </summary>
public sealed class BulkCreateInventoryResult
{
    public MaterializationResultStatus Status { get; set; }
    public BulkCreateInventoryResponse Response { get; set; } = new();

    public static BulkCreateInventoryResult Ok(BulkCreateInventoryResponse r) => new() { Status = MaterializationResultStatus.Ok, Response = r };
    /// <summary>
    /// Response is stored as passed; its Errors list can be filled even on Ok.
    /// </summary>
    public static BulkCreateInventoryResult BadRequest(BulkCreateInventoryResponse r) => new() { Status = MaterializationResultStatus.BadRequest, Response = r };
}

/// <summary>
/// Input for creating items from a template: the template, the new items' name, quantity,
/// description, location and parent, plus the properties the caller touched.
/// </summary>
public sealed class CreateItemsFromTemplateRequest
{
    public int TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public string? Description { get; set; }
    public int? LocationId { get; set; }
    public int? ParentItemId { get; set; }
    public List<CreateItemsFromTemplatePropertyInput> Properties { get; set; } = new();
}

/// <summary>One property the caller touched.</summary>
public sealed class CreateItemsFromTemplatePropertyInput
{
    public int? TemplatePropertyId { get; set; }
    public string PropertyName { get; set; } = string.Empty;
    public string? PropertyValue { get; set; }
    public PropertyDataType DataType { get; set; }
    public string? Options { get; set; }
    public bool IsCalculated { get; set; }
    public string? CalculationExpression { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>
/// Uniform outcome of <c>IItemService.CreateItemsFromTemplateAsync</c> — the controller maps
/// this to an HTTP response directly.
/// </summary>
public sealed class CreateItemsFromTemplateResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Success and NotFound are separate flags, so both can be false, which means a plain failure
    /// described by ErrorMessage.
    /// </summary>
    public bool NotFound { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The ids of the items created.
    /// </summary>
    public List<int> CreatedItemIds { get; set; } = new();
    /// <summary>
    /// The created item's name, for the success message.
    /// </summary>
    public string? CreatedItemName { get; set; }
    /// <summary>
    /// Non-nullable: it reads 0 when no location was set.
    /// </summary>
    public int LocationId { get; set; }
    public bool SingleItem { get; set; }
}
