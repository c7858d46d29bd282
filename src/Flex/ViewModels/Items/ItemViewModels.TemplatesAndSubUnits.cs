using Flex.Interfaces;
using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>Parameters to create a new item from a template.</summary>
public class CreateItemRequest
{
    /// <summary>
    /// Display name for the new item; defaults to empty, never null, so callers that omit it still
    /// bind.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Template the item is built from; null leaves the item without a template link.
    /// </summary>
    public int? TemplateBuilderId { get; set; }
    /// <summary>
    /// Null means no cost was supplied, which is kept distinct from an explicit zero.
    /// </summary>
    public decimal? Cost { get; set; }
    /// <summary>
    /// Null means no price was supplied, which is kept distinct from an explicit zero.
    /// </summary>
    public decimal? Price { get; set; }
    /// <summary>Per-property values keyed by template property name.</summary>
    public List<CreateItemProperty> Properties { get; set; } = new();
}

public class CreateItemProperty
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// When true the value is also offered as a dropdown choice on the template column.
    /// </summary>
    public bool AddAsOption { get; set; }
    /// <summary>
    /// Raw integer data type code, unlike the PropertyDataType enum used by the template inputs.
    /// </summary>
    public int DataType { get; set; }
}

/// <summary>Delete a property value from an item; classifies template vs unlinked.</summary>
public sealed class DeleteItemLevelPropertyResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>How many other items also lost the same-named property via propagation.</summary>
    public int Propagated { get; init; }

    /// <summary>
    /// A success carries no message; the propagation count is the only payload.
    /// </summary>
    public static DeleteItemLevelPropertyResult Ok(int propagated)
        => new() { Success = true, Propagated = propagated };

    /// <summary>
    /// A failure always reports zero propagated items, since the count is left at its default.
    /// </summary>
    public static DeleteItemLevelPropertyResult Fail(string message)
        => new() { Success = false, Message = message };
}

/// <summary>One column for the item template editor. Used when adding or modifying a template.</summary>
public sealed class ItemTemplatePropertyInput
{
    /// <summary>Property id when updating an existing property; null when adding new.</summary>
    public int? Id { get; set; }
    /// <summary>
    /// Nullable because the editor can post an empty column row.
    /// </summary>
    public string? PropertyName { get; set; }
    public string? PropertyValue { get; set; }
    public PropertyDataType DataType { get; set; }
    /// <summary>Pipe-delimited dropdown options (empty when not a dropdown).</summary>
    public string? Options { get; set; }
}

/// <summary>Create a new item template.</summary>
public sealed class CreateItemTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a template with no columns binds without null checks.
    /// </summary>
    public List<ItemTemplatePropertyInput> Properties { get; set; } = new();
}

/// <summary>Edit an existing item template (properties add/update/delete).</summary>
public sealed class EditItemTemplateRequest
{
    /// <summary>
    /// Identifies the template being edited; it is not taken from the property list.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    /// <summary>Comma separated ids of properties the user marked for deletion.</summary>
    public string? DeletedPropertyIds { get; set; }
    /// <summary>
    /// Rows with an Id update an existing property and rows without one add new properties.
    /// </summary>
    public List<ItemTemplatePropertyInput> Properties { get; set; } = new();
}

/// <summary>Result of creating a template. Null when the request was invalid (controller forms the 400 body).</summary>
public sealed class CreateItemTemplateResult
{
    /// <summary>
    /// Id of the newly created template.
    /// </summary>
    public int TemplateId { get; set; }
    public string SuccessMessage { get; set; } = string.Empty;
}

/// <summary>Result of editing a template. Null when the request was invalid (controller forms the 400 body).</summary>
public sealed class EditItemTemplateResult
{
    /// <summary>True when the template no longer exists.</summary>
    public bool NotFound { get; init; }
    /// <summary>
    /// Null when NotFound is set; Missing and Ok never set both.
    /// </summary>
    public string? SuccessMessage { get; init; }

    /// <summary>
    /// A shared factory for the case where the template was removed before the edit.
    /// </summary>
    public static EditItemTemplateResult Missing() => new() { NotFound = true };
    public static EditItemTemplateResult Ok(string message) => new() { SuccessMessage = message };
}

/// <summary>Result of creating an item from a template.</summary>
public sealed class CreateItemResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Null on failure; only Created sets it.
    /// </summary>
    public int? NewTemplateId { get; init; }
    /// <summary>
    /// Stays 0 on failure; counts the options added through AddAsOption.
    /// </summary>
    public int OptionsAdded { get; init; }

    /// <summary>
    /// Fail leaves NewTemplateId null and OptionsAdded at 0.
    /// </summary>
    public static CreateItemResult Fail(string message) => new() { Success = false, Message = message };

    public static CreateItemResult Created(int newTemplateId, int optionsAdded, string message)
        => new() { Success = true, NewTemplateId = newTemplateId, OptionsAdded = optionsAdded, Message = message };
}

/// <summary>Result of cloning a template.</summary>
public sealed class CloneTemplateResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public int? NewTemplateId { get; init; }
    /// <summary>
    /// The clone's name is echoed so the caller can show it without another read.
    /// </summary>
    public string? Name { get; init; }

    public static CloneTemplateResult Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Both the new id and the name are set together, and only on success.
    /// </summary>
    public static CloneTemplateResult Cloned(int newTemplateId, string name, string message)
        => new() { Success = true, NewTemplateId = newTemplateId, Name = name, Message = message };
}

/// <summary>Result of converting a template to a job template.</summary>
public sealed class ConvertTemplateResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }

    public static ConvertTemplateResult Fail(string message) => new() { Success = false, Message = message };
    public static ConvertTemplateResult Ok(string message) => new() { Success = true, Message = message };
}

/// <summary>Result of deleting a single item template.</summary>
public sealed class DeleteItemTemplateResult
{
    /// <summary>
    /// Outcome is an enum rather than a bool because RequiresCascade needs its own confirm step
    /// before retrying.
    /// </summary>
    public DeleteTemplateOutcome Outcome { get; init; }
    public string? Message { get; init; }

    public static DeleteItemTemplateResult Missing() => new() { Outcome = DeleteTemplateOutcome.NotFound };
    /// <summary>
    /// Message explains what would cascade, so the user can confirm before the delete goes ahead.
    /// </summary>
    public static DeleteItemTemplateResult NeedsCascade(string message) => new() { Outcome = DeleteTemplateOutcome.RequiresCascade, Message = message };
    public static DeleteItemTemplateResult Failed(string message) => new() { Outcome = DeleteTemplateOutcome.Error, Message = message };
    public static DeleteItemTemplateResult Deleted(string message) => new() { Outcome = DeleteTemplateOutcome.Success, Message = message };
}

/// <summary>Result of bulk deleting item templates.</summary>
public sealed class BulkDeleteItemTemplatesResult
{
    /// <summary>
    /// Warning sits between Success and Error, for partial results in a bulk delete.
    /// </summary>
    public BulkDeleteTemplatesOutcome Outcome { get; init; }
    public string? Message { get; init; }

    public static BulkDeleteItemTemplatesResult Failed(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Error, Message = message };
    public static BulkDeleteItemTemplatesResult Warned(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Warning, Message = message };
    public static BulkDeleteItemTemplatesResult Deleted(string message) => new() { Outcome = BulkDeleteTemplatesOutcome.Success, Message = message };
}

/// <summary>
/// Draft-template entry points for the bid/proposal flow. A draft is a real category=0
/// ItemTemplateBuilder row with BidOnly = true (Models.ItemTemplateBuilder.BidOnly, column
/// BidOnly — distinct from IsHiddenForDataCollection): hidden from the regular item-template
/// list, visible (hidden from search) to the bid skeleton.
/// </summary>
public class CreateDraftTemplateRequest
{
    /// <summary>
    /// When set, the client already holds this draft (e.g. it eager-created one on modal
    /// open to capture description formatting); the server returns that exact draft
    /// instead of minting a second one. Verified to belong to the current org — the
    /// client never supplies the organization.
    /// </summary>
    public int? DraftId { get; set; }
    /// <summary>
    /// Nullable, because the client may open a draft before any metadata is typed.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
}

/// <summary>
/// Result of creating (or reusing) a draft template — id plus echoed metadata so the
/// skeleton can seed its meta form without a second read. IsExisting is true when the
/// user typed an exact-name match and that draft was reused instead of creating a new one.
/// </summary>
public sealed class CreateOrGetDraftResult
{
    /// <summary>
    /// Always set; either the reused draft or the newly created one.
    /// </summary>
    public int TemplateId { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public int? CategoryId { get; init; }
    /// <summary>
    /// False both for a new draft and for a reuse through DraftId; it is true only for an
    /// exact-name match.
    /// </summary>
    public bool IsExisting { get; init; }
    /// <summary>The template's flagged cost property, if any (null when nothing is flagged).</summary>
    public int? CostPropertyId { get; init; }
    /// <summary>The template's flagged unit-price property, if any (null when nothing is flagged).</summary>
    public int? UnitPricePropertyId { get; init; }
}

/// <summary>Add dropdown options to an existing template column.</summary>
public class UpdateTemplatePropertyOptionsRequest
{
    /// <summary>
    /// The template id and property id are sent together so the property can be checked against its
    /// template.
    /// </summary>
    public int TemplateId { get; set; }
    public int PropertyId { get; set; }
    /// <summary>
    /// The new options are added to those already on the column, not swapped in for them.
    /// </summary>
    public string NewOptions { get; set; } = string.Empty;
}

/// <summary>Result of adding options to a template column.</summary>
public sealed class UpdateTemplatePropertyOptionsResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Ok and Forbidden carry no message; only BadRequest explains itself.
    /// </summary>
    public static UpdateTemplatePropertyOptionsResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static UpdateTemplatePropertyOptionsResult BadRequest(string message) => new() { Status = PropertyEditStatus.BadRequest, Message = message };
    public static UpdateTemplatePropertyOptionsResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
}

/// <summary>Result of deleting a (now-unlinked) property from a template.</summary>
public sealed class DeleteTemplatePropertyResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>Ids of this template's properties that are now unlinked and safe to delete.</summary>
    public List<int> NowDeletablePropertyIds { get; init; } = new();

    /// <summary>
    /// Missing, Forbidden and ConflictMsg leave NowDeletablePropertyIds as an empty list, never
    /// null.
    /// </summary>
    public static DeleteTemplatePropertyResult Missing() => new() { Status = PropertyEditStatus.NotFound };
    public static DeleteTemplatePropertyResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static DeleteTemplatePropertyResult ConflictMsg(string message) => new() { Status = PropertyEditStatus.Conflict, Message = message };
    /// <summary>
    /// After this delete, other properties may become unlinked; they are listed so the UI can
    /// enable their delete buttons.
    /// </summary>
    public static DeleteTemplatePropertyResult Deleted(List<int> nowDeletablePropertyIds) => new() { Status = PropertyEditStatus.Ok, NowDeletablePropertyIds = nowDeletablePropertyIds };
}

/// <summary>
/// Input for the "is there more than one unit?" toggle on the Meta panel.
/// Both values are required once the user enables it; when it's off the
/// caller should send a null UnitsPerParent / UnitPrice straight to the
/// existing UpdateItemTemplate endpoint instead.
/// </summary>
public class SaveSubUnitRequest
{
    /// <summary>
    /// Parent template that gets or keeps the child unit template.
    /// </summary>
    public int TemplateId { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public string ChildName { get; set; } = string.Empty;
    /// <summary>
    /// Must be set once the toggle is on; an int, so 0 is what arrives if the field is omitted.
    /// </summary>
    public int UnitsPerParent { get; set; }
    /// <summary>
    /// The price per child unit, not per parent; both values are required together.
    /// </summary>
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// Input for switching an item job back to one unit per run (is there more than
/// one unit? toggled off). Only the template id is needed — the child template
/// itself is left intact (its items/jobs remain valid) but is no longer linked
/// or exposed as a choice in the UI.
/// </summary>
public class DisableSubUnitRequest
{
    /// <summary>
    /// Only the link is removed; the child template and the items using it stay as they are.
    /// </summary>
    public int TemplateId { get; set; }
}

/// <summary>
/// Result of <see cref="Flex.Interfaces.IItemTemplateService.SaveSubUnitConfigAsync"/>
/// and <see cref="Flex.Interfaces.IItemTemplateService.DisableSubUnitConfigAsync"/>: the controller only needs a Success/message
/// contract. ChildTemplateId is populated on a successful save that lazily
/// created the child template, and is null on the disable path (and on a
/// save that reused an already-linked child).
/// </summary>
public class SubUnitConfigResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int? ChildTemplateId { get; set; }

    /// <summary>
    /// Failure leaves ChildTemplateId null, just like the disable path.
    /// </summary>
    public static SubUnitConfigResult Fail(string message) => new() { Success = false, Message = message };
    /// <summary>
    /// Success with a child id; the id may also stay null when an existing child is reused.
    /// </summary>
    public static SubUnitConfigResult SavedOk(int childTemplateId) => new() { Success = true, ChildTemplateId = childTemplateId };
    /// <summary>
    /// Disable never reports a child id.
    /// </summary>
    public static SubUnitConfigResult DisabledOk() => new() { Success = true };
}
