/*
 * Declares result codes for item, property, template, category, materialization, reorder-point and
 * stock operations, plus the stock batch action choice. The enums hold no logic; numeric values
 * follow declaration order, so inserting a member renumbers every member after it.
 */
namespace Flex.ViewModels.Items;

public enum ItemBulkActionStatus
{
    Ok, NotFound, Error,
}

public enum PropertyEditStatus { Ok, NotFound, Forbidden, BadRequest, Conflict, ServerError }
public enum ItemEditStatus { Ok, NotFound, Forbidden, BadRequest }
public enum ItemCategoryAssignStatus { Ok, ItemNotFound, CategoryNotFound, Invalid }

public enum ChangePropertyValueStatus { Ok, PropertyNotFound, Forbidden, ServerError }

public enum TemplatePropertyWriteStatus { Ok, NotFound, Invalid, ReadOnly, Conflict, Forbidden, Failed }

/// <summary>
/// Restore and deactivate list NotFound first, so their default value 0 means NotFound; most other
/// enums here start with Ok, Success or None.
/// </summary>
public enum RestoreTemplateOutcome { NotFound, RequiresCascade, RequiresParentRestore, Success }
public enum DeactivateTemplateOutcome { NotFound, RequiresCascade, Success }
public enum DeleteTemplateOutcome { Success, NotFound, RequiresCascade, Error }

public enum CategoryWriteProblem
{
    None,
    NotFound,
    NameRequired,
    NameTooLong,
    DescriptionTooLong,
    DuplicateName,
    InvalidParent,
    CircularParent,
    SystemCategory,
    TemplateBuilderCategory,
    HasChildren,
    /// <summary>
    /// The explicit 11 matches its position, since None is 0 and HasChildren is 10; a member
    /// inserted above would make HasChildren also 11.
    /// </summary>
    HasReferencingItems = 11,
}

public enum CategoryWriteStatus { Ok, NotFound, Invalid, Conflict }

public enum MaterializationResultStatus { Ok, NotFound, BadRequest }

public enum ReorderPointWriteOutcome { Success, ItemNotFound, LocationNotFound, ValidationFailed, ReorderPointNotFound }

public enum StockBatchAction { Adjust, Move }

public enum StockChangeOutcome
{
    Success,
    TemplateNotFound,
    TemplateHoldsNoStock,
    LocationNotFound,
    LocationIsJobSite,
    NothingToDo,
    InsufficientStock,
    SaveFailed,
}
