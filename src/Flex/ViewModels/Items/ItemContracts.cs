using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>
/// Outcome of CreateItemsFromTemplateAsync.
/// </summary>
public sealed class CreateItemsFromTemplateResult
{
    /// <summary>
    /// NotFound is kept apart from Success so a missing template can be told from other failures.
    /// </summary>
    public bool Success { get; set; }
    public bool NotFound { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts empty, so a result that created nothing still enumerates without a null check.
    /// </summary>
    public List<int> CreatedItemIds { get; set; } = new();
    public string? CreatedItemName { get; set; }
    public int LocationId { get; set; }
    public bool SingleItem { get; set; }
}

// Bulk pricing dialog contracts.
public class BulkUpdatePricingRequest
{
    public List<int> ItemTemplateIds { get; set; } = new();
    /// <summary>
    /// Null and zero differ here: null is a value that was not supplied, while zero is a real
    /// amount.
    /// </summary>
    public decimal? Cost { get; set; }
    public decimal? Price { get; set; }
    public bool PushToExistingInventory { get; set; }
    public bool OverwriteCustomPricing { get; set; }
}

public class BulkUpdatePricingResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Initialized empty, so a response with no errors serializes an empty array rather than null.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public int UpdatedTemplateCount { get; set; }
    public int UpdatedInventoryCount { get; set; }
    public int SkippedOverwrittenCount { get; set; }
}

// EditProperties dispatch payloads (the Razor handler signatures are fixed).
public class SavePropertiesRequest
{
    public int ItemId { get; set; }
    /// <summary>
    /// As a dictionary, this payload cannot carry two values for one property name. A null map and
    /// an empty map stay distinct states.
    /// </summary>
    public Dictionary<string, string>? Properties { get; set; }
    public bool IsTemplate { get; set; }
    public int? TemplateItemIndex { get; set; }
}

// View-and-edit property VM contracts (doubles as the HTTP 409 envelope body).
/// <summary>Outcome of <c>ItemOperations.ChangePropertyDataTypeAsync</c>.</summary>
public sealed class ChangePropertyDataTypeResult
{
    /// <summary>
    /// InUse is the only factory that fills Message and Dependencies. It reports Status Conflict
    /// rather than a status of its own, so this type can double as the 409 body. Every other
    /// outcome leaves both fields null.
    /// </summary>
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    public List<CalculationDependency>? Dependencies { get; init; }

    public static ChangePropertyDataTypeResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static ChangePropertyDataTypeResult NotFound() => new() { Status = PropertyEditStatus.NotFound };
    public static ChangePropertyDataTypeResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static ChangePropertyDataTypeResult InUse(string message, List<CalculationDependency> dependencies)
        => new() { Status = PropertyEditStatus.Conflict, Message = message, Dependencies = dependencies };
}

/// <summary>Outcome of <c>ItemOperations.UpsertPropertyNameAsync</c> (add when <c>propertyId</c> is null, rename otherwise).</summary>
public sealed class UpsertPropertyNameResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    public int? PropertyId { get; init; }

    /// <summary>
    /// PropertyId stays null unless the caller passes one to Ok. Bad, Forbidden and ConflictWith
    /// never set it.
    /// </summary>
    public static UpsertPropertyNameResult Ok(int? propertyId = null) => new() { Status = PropertyEditStatus.Ok, PropertyId = propertyId };
    public static UpsertPropertyNameResult Bad(string message) => new() { Status = PropertyEditStatus.BadRequest, Message = message };
    public static UpsertPropertyNameResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static UpsertPropertyNameResult ConflictWith(string message) => new() { Status = PropertyEditStatus.Conflict, Message = message };
}

/// <summary>Outcome of <c>ItemOperations.UpdatePropertyOptionsAsync</c>.</summary>
public sealed class UpdatePropertyOptionsResult
{
    public PropertyEditStatus Status { get; init; }

    public static UpdatePropertyOptionsResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static UpdatePropertyOptionsResult NotFound() => new() { Status = PropertyEditStatus.NotFound };
    public static UpdatePropertyOptionsResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
}

/// <summary>Outcome of <c>ItemOperations.DeletePropertyAsync</c>.</summary>
public sealed class DeletePropertyResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Only Ok replaces this list. Every failure factory leaves it empty rather than null, so
    /// callers can enumerate it without a check.
    /// </summary>
    public List<int> NowDeletablePropertyIds { get; init; } = new();

    public static DeletePropertyResult Ok(List<int> nowDeletablePropertyIds) =>
        new() { Status = PropertyEditStatus.Ok, NowDeletablePropertyIds = nowDeletablePropertyIds };
    /// <summary>
    /// The factory names differ from the statuses they set: Missing yields NotFound and Failed
    /// yields ServerError.
    /// </summary>
    public static DeletePropertyResult Missing(string error) => new() { Status = PropertyEditStatus.NotFound, Error = error };
    public static DeletePropertyResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static DeletePropertyResult ConflictWith(string error) => new() { Status = PropertyEditStatus.Conflict, Error = error };
    public static DeletePropertyResult Failed(string error) => new() { Status = PropertyEditStatus.ServerError, Error = error };
}

/// <summary>Outcome of <c>ItemOperations.SavePropertiesAsync</c> over the whole
/// non-inherited set — NEVER throws for a business outcome (dispatch success/failure stays the envelope's job).</summary>
public sealed class SavePropertiesResult
{
    /// <summary>
    /// A default-constructed result reads as a failure with no Error text, so build it only through
    /// Ok or Fail. Business failures come back here rather than as exceptions.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
    public static SavePropertiesResult Ok() => new() { Success = true };
    public static SavePropertiesResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Outcome of <c>ItemOperations.SavePropertyAsync</c>:
/// the created/updated <see cref="Flex.Models.ItemPropertyItem"/> Id plus the formatted value; no dispatch envelope inside.</summary>
public sealed class SavePropertyResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// On Fail, PropertyId stays 0 and PropertyValue stays null, so check Success before using
    /// either.
    /// </summary>
    public int PropertyId { get; init; }
    public string? PropertyValue { get; init; }
    public static SavePropertyResult Ok(int propertyId, string? propertyValue) => new() { Success = true, PropertyId = propertyId, PropertyValue = propertyValue };
    public static SavePropertyResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Outcome of <c>ItemOperations.DeleteItemLevelPropertyAsync</c>.</summary>
public sealed class DeleteItemLevelPropertyResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Propagated is 0 both on failure and on a successful Ok(0), so only Success separates the
    /// two.
    /// </summary>
    public int Propagated { get; init; }
    public static DeleteItemLevelPropertyResult Ok(int propagated) => new() { Success = true, Propagated = propagated };
    public static DeleteItemLevelPropertyResult Fail(string message) => new() { Success = false, Message = message };
}

// Item create/template create + template edit contracts (CreateItemDialog.razor.cs,
// CreateItemTemplate.razor, EditItemTemplate.razor + JobDetails.razor.cs drop handler).
/// <summary>The item create request posted by CreateItemDialog.razor.cs (and the JobDetails drop handler).</summary>
public class CreateItemRequest
{
    public int? TemplateBuilderId { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a name left out of the post is never null.
    /// </summary>
    public string Name { get; set; } = "";
    public decimal? Cost { get; set; }
    public decimal? Price { get; set; }
    public List<CreateItemProperty> Properties { get; set; } = new();
}

public class CreateItemProperty
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// DataType is a raw int here, unlike the PropertyDataType enum on ItemTemplatePropertyInput,
    /// so values moving between the two need an explicit cast.
    /// </summary>
    public int DataType { get; set; }
    public bool AddAsOption { get; set; }
}
/// <summary>One property row in a create/edit template request (CreateItemTemplate.razor/EditItemTemplate.razor).</summary>
public sealed class ItemTemplatePropertyInput
{
    public int? Id { get; set; }
    public string? PropertyName { get; set; }
    public string? PropertyValue { get; set; }
    public PropertyDataType DataType { get; set; }
    public string? Options { get; set; }
}

/// <summary>The shared create-page/edit-page form payload.</summary>
public sealed class CreateItemTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public List<ItemTemplatePropertyInput> Properties { get; set; } = new();
}

/// <summary>The shared edit-page form payload (create request + template-only knobs).</summary>
public sealed class EditItemTemplateRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// Arrives as one string rather than a list, so it must be parsed before the ids can be used.
    /// </summary>
    public string? DeletedPropertyIds { get; set; }
    /// <summary>
    /// Lets a null PreferredVendorId be told apart from a form that never posted the vendor fields.
    /// </summary>
    public bool VendorFieldsPosted { get; set; }
    public int? PreferredVendorId { get; set; }
    public string? VendorPartNumber { get; set; }
    public List<ItemTemplatePropertyInput> Properties { get; set; } = new();
}
/// <summary>Outcome of CreateItemTemplateAsync.</summary>
public sealed class CreateItemTemplateResult
{
    public int TemplateId { get; set; }
    public string SuccessMessage { get; set; } = string.Empty;
}

/// <summary>
/// One active Template Builder offered when creating an item: its description as context, its
/// category (split into parent category and sub-category when the category has a parent), and the
/// location holding most of its stock within the filter.
/// </summary>
public sealed record TemplateBuilderOption(int Id, string Name, string? TemplateContext, string? CategoryName, string? SubCategoryName, string? LocationName);

/// <summary>The template's edit form, or NotFound when it is missing or in another organization.</summary>
public sealed class TemplateForEditResult
{
    public bool NotFound { get; init; }
    public Flex.ViewModels.ItemTemplateViewModel? ViewModel { get; init; }
}

/// <summary>Outcome of EditItemTemplateAsync.</summary>
public sealed class EditItemTemplateResult
{
    /// <summary>
    /// There is no Success flag. Missing sets NotFound, Invalid sets InvalidField and
    /// InvalidMessage, and Ok sets SuccessMessage, so the outcome is read from whichever field is
    /// filled.
    /// </summary>
    public bool NotFound { get; init; }
    public string? SuccessMessage { get; init; }
    public string? InvalidField { get; init; }
    public string? InvalidMessage { get; init; }
    public static EditItemTemplateResult Missing() => new() { NotFound = true };
    public static EditItemTemplateResult Invalid(string field, string message) => new() { InvalidField = field, InvalidMessage = message };
    public static EditItemTemplateResult Ok(string message) => new() { SuccessMessage = message };
}

// Template create/clone/convert/delete contracts (CreateItemInstance.razor.cs,
// ItemTemplates.razor.cs, ItemTemplatesEnhanced.razor.cs).
/// <summary>
/// Outcome of CreateItemAsync (controls the page's buildAnother navigation).
/// </summary>
public sealed class CreateItemResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Set only by Created. Fail leaves it null and OptionsAdded at 0.
    /// </summary>
    public int? NewTemplateId { get; init; }
    public int OptionsAdded { get; init; }

    public static CreateItemResult Fail(string message) => new() { Success = false, Message = message };
    public static CreateItemResult Created(int newTemplateId, int optionsAdded, string message) =>
        new() { Success = true, NewTemplateId = newTemplateId, OptionsAdded = optionsAdded, Message = message };
}

/// <summary>
/// Outcome of CloneTemplateAsync.
/// </summary>
public sealed class CloneTemplateResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Cloned sets NewTemplateId and Name, while Fail leaves both null.
    /// </summary>
    public int? NewTemplateId { get; init; }
    public string? Name { get; init; }

    public static CloneTemplateResult Fail(string message) => new() { Success = false, Message = message };
    public static CloneTemplateResult Cloned(int newTemplateId, string name, string message) =>
        new() { Success = true, NewTemplateId = newTemplateId, Name = name, Message = message };
}

/// <summary>
/// Outcome of ConvertToInventoryAsync.
/// </summary>
public sealed class ConvertTemplateResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }

    public static ConvertTemplateResult Fail(string message) => new() { Success = false, Message = message };
    public static ConvertTemplateResult Ok(string message) => new() { Success = true, Message = message };
}

/// <summary>
/// Outcome of DeleteTemplateAsync — success; not-found; error; or in-use (HTTP 409 cascade-dialog body; the client re-posts with confirmCascade=true, so the domain's "soft delete is never silent" rule holds end to end).
/// </summary>
public sealed class DeleteItemTemplateResult
{
    public DeleteTemplateOutcome Outcome { get; init; }
    public string? Message { get; init; }   // success/cascade message, or the error text on a 500

    public static DeleteItemTemplateResult Missing() => new() { Outcome = DeleteTemplateOutcome.NotFound };
    public static DeleteItemTemplateResult NeedsCascade(string message) => new() { Outcome = DeleteTemplateOutcome.RequiresCascade, Message = message };
    public static DeleteItemTemplateResult Failed(string message) => new() { Outcome = DeleteTemplateOutcome.Error, Message = message };
    public static DeleteItemTemplateResult Deleted(string message) => new() { Outcome = DeleteTemplateOutcome.Success, Message = message };
}

/// <summary>
/// Outcome of BulkDeleteTemplatesAsync.
/// </summary>
public sealed class BulkDeleteItemTemplatesResult
{
    public BulkDeleteTemplatesOutcome Outcome { get; init; }
    public string? Message { get; init; }

    public static BulkDeleteItemTemplatesResult Failed(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Error, Message = message };
    public static BulkDeleteItemTemplatesResult Warned(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Warning, Message = message };
    public static BulkDeleteItemTemplatesResult Deleted(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Success, Message = message };
}

// Claim-if-zero draft + inline property-options contracts (ItemTemplateBuilderState/EditItemTemplate/JobDetails.razor drop handler).
/// <summary>Create-or-get request for the claim-if-zero draft (ItemTemplateBuilderState).</summary>
public class CreateDraftTemplateRequest
{
    public int? DraftId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
}

/// <summary>Create-or-get result for the claim-if-zero draft.</summary>
public sealed class CreateOrGetDraftResult
{
    public int TemplateId { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public int? CategoryId { get; init; }
    /// <summary>
    /// True when an existing draft was returned instead of a new one being created.
    /// </summary>
    public bool IsExisting { get; init; }
    // The seeded secondary numeric properties so the builder's COST/UNIT PRICE inputs bind their writes to these ids.
    public int? CostPropertyId { get; init; }
    public int? UnitPricePropertyId { get; init; }
}

/// <summary>Inline property-options update request (page-default branch).</summary>
public class UpdateTemplatePropertyOptionsRequest
{
    public int PropertyId { get; set; }
    public int TemplateId { get; set; }
    /// <summary>
    /// Defaults to empty rather than null when the request omits it.
    /// </summary>
    public string NewOptions { get; set; } = string.Empty;
}

/// <summary>Outcome of UpdateTemplatePropertyOptionsAsync.</summary>
public sealed class UpdateTemplatePropertyOptionsResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    public static UpdateTemplatePropertyOptionsResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static UpdateTemplatePropertyOptionsResult BadRequest(string message) => new() { Status = PropertyEditStatus.BadRequest, Message = message };
    public static UpdateTemplatePropertyOptionsResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
}

/// <summary>Outcome of DeleteTemplatePropertyAsync.</summary>
public sealed class DeleteTemplatePropertyResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// As in DeletePropertyResult, the failure factories leave this list empty rather than null.
    /// </summary>
    public List<int> NowDeletablePropertyIds { get; init; } = new();
    public static DeleteTemplatePropertyResult Missing() => new() { Status = PropertyEditStatus.NotFound };
    public static DeleteTemplatePropertyResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static DeleteTemplatePropertyResult ConflictMsg(string message) => new() { Status = PropertyEditStatus.Conflict, Message = message };
    public static DeleteTemplatePropertyResult Deleted(List<int> nowDeletablePropertyIds) => new() { Status = PropertyEditStatus.Ok, NowDeletablePropertyIds = nowDeletablePropertyIds };
}
