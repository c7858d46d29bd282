/*
 * Plain data holders with no logic of their own. One reports a barcode conflict: whether the match
 * was exact or on value only, plus the conflicting item's name, barcode type and template id. The
 * other captures a template's properties as a list of per-property states, tagged with the
 * template id.
 */
using Flex.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Information about barcode conflicts
    /// </summary>
    public class BarcodeConflictInfo
    {
        public bool HasExactMatch { get; set; }
        public bool HasValueMatch { get; set; }
        public string? ConflictingItemName { get; set; }
        public string? ConflictingBarcodeType { get; set; }
        public int? ConflictingTemplateId { get; set; }
    }

    /// <summary>
    /// Snapshot of item template properties
    /// </summary>
    public class TemplatePropertySnapshot
    {
        /// <summary>
        /// Starts as an empty list, so a new snapshot can be enumerated without a null check.
        /// </summary>
        public List<TemplatePropertyState> Properties { get; set; } = new();
        public int TemplateId { get; set; }
    }

    /// <summary>
    /// State of a single template property for comparison
    /// </summary>
    public class TemplatePropertyState
    {
        public int Id { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string? PropertyValue { get; set; }
        public PropertyDataType DataType { get; set; }
        public string? Options { get; set; }
        public bool HasCalculation { get; set; }
        public string? CalculationExpression { get; set; }
    }
}
