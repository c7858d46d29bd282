using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>Request to add a new item-level (non-template) property to a POSSIBLE item.</summary>
    public sealed class AddItemLevelPropertyRequest
    {
        public int ItemTemplateId { get; set; }

        public string Name { get; set; }

        public string? Value { get; set; }

        /// <summary>
        /// Defaults to the enum's zero member when the caller omits it.
        /// </summary>
        public PropertyDataType DataType { get; set; }

        /// <summary>True when the caller is the property row's own editor. Strict validates and
        /// canonicalizes the seed value; lenient persists verbatim.</summary>
        public bool Strict { get; set; }
    }

    /// <summary>Request to delete an item-level (non-template) property from a POSSIBLE item.</summary>
    public sealed class DeleteItemLevelPropertyRequest
    {
        public int PropertyId { get; set; }
        /// <summary>
        /// Nullable here, while AddItemLevelPropertyRequest requires a template id.
        /// </summary>
        public int? ItemTemplateId { get; set; }

        /// <summary>
        /// When true, the delete is refused if the property is still referenced.
        /// </summary>
        public bool RefuseIfReferenced { get; set; }
    }

    /// <summary>Request to update a template property's definition (rename and/or change data type/options).</summary>
    public sealed class UpdateTemplatePropertyDefinitionRequest
    {
        public int ItemTemplateId { get; set; }
        public int PropertyId { get; set; }
        /// <summary>
        /// Each New* member is nullable, so a request can rename, retype or change options
        /// independently.
        /// </summary>
        public string? NewName { get; set; }
        public PropertyDataType? NewDataType { get; set; }
        public IReadOnlyList<string>? NewOptions { get; set; }
    }

    /// <summary>Return of <see cref="ItemLevelPropertyService.TryAddItemLevelPropertyAsync"/>. <see cref="PropertyId"/> on Ok is the new copy's id.</summary>
    public sealed class TemplatePropertyEditResult
    {
        public PropertyEditStatus Status { get; init; }
        public string? Message { get; init; }
        public int? PropertyId { get; init; }

        /// <summary>
        /// propertyId is optional, so an Ok result may carry no id. The other factories always
        /// leave PropertyId null.
        /// </summary>
        public static TemplatePropertyEditResult Ok(int? propertyId = null) => new()
        {
            Status = PropertyEditStatus.Ok,
            PropertyId = propertyId
        };

        public static TemplatePropertyEditResult BadRequest(string message) => new()
        {
            Status = PropertyEditStatus.BadRequest,
            Message = message
        };

        /// <summary>
        /// Carries no message.
        /// </summary>
        public static TemplatePropertyEditResult Forbidden() => new()
        {
            Status = PropertyEditStatus.Forbidden
        };

        /// <summary>
        /// Named ConflictWith but sets the plain Conflict status.
        /// </summary>
        public static TemplatePropertyEditResult ConflictWith(string message) => new()
        {
            Status = PropertyEditStatus.Conflict,
            Message = message
        };
    }
}
