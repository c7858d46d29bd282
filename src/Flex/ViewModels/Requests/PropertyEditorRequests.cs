/*
 * Request bodies for a property editor. They cover creating, evaluating, saving and finalizing
 * calculated property expressions, adding and deleting properties, moving an item to a new parent
 * or category, and undo and redo by action id. The classes hold data only. The direction and data
 * type enums come from Flex.Models.
 */
using Flex.Models;

namespace Flex.ViewModels.Requests
{
    public class CreatePropertyReferenceFromNameRequest
    {
        public int CalculationId { get; set; }

        /// <summary>
        /// PropertyName and CurrentTemplate are required members, so any object initializer must
        /// set both or the code does not compile. The int ids default to 0.
        /// </summary>
        public required string PropertyName { get; set; }

        public int PropertyId { get; set; }

        public PropertyReferenceDirection Direction { get; set; }

        public required string CurrentTemplate { get; set; }
    }

    public class EvaluateExpressionRequest
    {
        /// <summary>
        /// The template and the calculation id are both nullable, so a request can carry either,
        /// both or neither.
        /// </summary>
        public string? ExpressionTemplate { get; set; }
        public int? CalculationId { get; set; }
        public int ItemId { get; set; }

    }
    public class FinalizeCalculationRequest
    {
        public int CalculationId { get; set; }
    }
    public class FindPropertyByNameRequest
    {
        public int ItemId { get; set; }
        public string? PropertyName { get; set; }
        public int CalculationId { get; set; }

    }
    public class GetExpressionPreviewRequest
    {
        public int CalculationId { get; set; }
    }
    public class RemovePropertyReferenceRequest
    {
        /// <summary>
        /// References are addressed by Guid, while the other requests here use int ids.
        /// </summary>
        public Guid ReferenceId { get; set; }
    }
    public class SaveCalculationByIdRequest
    {
        public int CalculationId { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string ExpressionTemplate { get; set; } = string.Empty;
        /// <summary>
        /// AutoSave defaults to true when omitted. IsEnabled is nullable, so a missing value stays
        /// distinct from an explicit false.
        /// </summary>
        public bool AutoSave { get; set; } = true;
        public bool? IsEnabled { get; set; }
    }

    public class AddPropertyRequest
    {
        public int ItemId { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public PropertyDataType DataType { get; set; }
        public string? PropertyValue { get; set; }
        public string? Options { get; set; }
        public bool IsTemplate { get; set; }
        /// <summary>
        /// TemplateItemIndex is nullable and sits beside IsTemplate, and this class does not check
        /// that one is set when the other is.
        /// </summary>
        public int? TemplateItemIndex { get; set; }
        public bool IsCalculated { get; set; }
        public string? CalculationExpression { get; set; }
        public int CalculationPriority { get; set; }
        public bool CalculationIsEnabled { get; set; }
    }

    /// <summary>
    /// Takes the same target fields as the parent and category updates but has no force flag or
    /// conflict choice.
    /// </summary>
    public class AnalyzeImpactRequest
    {
        public int ItemId { get; set; }
        public int? NewParentId { get; set; }
        public int? NewCategoryId { get; set; }
    }
    public class DeletePropertyRequest
    {
        public int PropertyId { get; set; }
        public bool IsTemplate { get; set; }
        public int? TemplateItemIndex { get; set; }
    }
    public class RedoActionRequest
    {
        public int ActionId { get; set; }
    }
    public class UndoActionRequest
    {
        public int ActionId { get; set; }
    }
    public class UpdateItemCategoryRequest
    {
        public int ItemId { get; set; }
        public int? NewCategoryId { get; set; }
        /// <summary>
        /// ForceUpdate and ConflictResolution default to false and null, and ConflictResolution is
        /// free text rather than an enum.
        /// </summary>
        public bool ForceUpdate { get; set; }
        public string? ConflictResolution { get; set; }
    }
    public class UpdateItemParentRequest
    {
        public int ItemId { get; set; }
        public int? NewParentId { get; set; }
        public bool ForceUpdate { get; set; }
        public string? ConflictResolution { get; set; }
    }
    public class UpdatePropertyCalculationExpressionRequest
    {
        public int PropertyId { get; set; }
        /// <summary>
        /// NewExpression defaults to an empty string rather than null.
        /// </summary>
        public string NewExpression { get; set; } = string.Empty;
    }

}
