using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels
{
    /// <summary>
    /// Unified operation for saving properties to either templates or items
    /// </summary>
    public class SavePropertyRequest
    {
        /// <summary>
        /// Template item ID (for templates) or item ID (for items)
        /// </summary>
        public int? ItemId { get; set; }

        /// <summary>
        /// Template ID (only for template mode, null for temporary items)
        /// </summary>
        public int? TemplateId { get; set; }

        /// <summary>
        /// Template item index (only for temporary template items)
        /// </summary>
        public int? TemplateItemIndex { get; set; }

        /// <summary>
        /// The model binder rejects the request when PropertyName is missing or empty. The null!
        /// default only silences the nullable warning.
        /// </summary>
        [Required]
        public string PropertyName { get; set; } = null!;

        public string? PropertyValue { get; set; }

        public int? PropertyId { get; set; }

        public bool IsDropdownProperty { get; set; }

        /// <summary>
        /// True if this is a template operation, false if item operation
        /// </summary>
        public bool IsTemplate { get; set; }

        /// <summary>
        /// For temporary templates - temporary property values
        /// </summary>
        public Dictionary<string, string>? TemporaryValues { get; set; }
    }
}
