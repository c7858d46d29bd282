using Flex.Models;
using Flex.Services;

namespace Flex.ViewModels
{
    /// <summary>
    /// View model for the Map Columns page
    /// </summary>
    public class MapColumnsViewModel
    {
        public int ImportJobId { get; set; }
        public string FileName { get; set; } = null!;
        public List<string> CsvHeaders { get; set; } = new();
        public List<string> AvailableProperties { get; set; } = new();
        public Vendor Vendor { get; set; } = null!;
        /// <summary>
        /// Keys are property names and values are CSV column names, the reverse of the header-keyed
        /// dictionaries below.
        /// </summary>
        public Dictionary<string, string> CurrentMapping { get; set; } = new(); // Current property-to-column mapping
        public List<ItemCategory> Categories { get; set; } = new(); // Available categories
        public int? DefaultCategoryId { get; set; }
        public bool SaveAsTemplate { get; set; }
        public string? TemplateName { get; set; }
        /// <summary>
        /// Null means no existing mappings were loaded, which is different from an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, MappingInfo>? ExistingMappings { get; set; }
        
        /// <summary>
        /// Dictionary mapping original property names to their data types (from template).
        /// Used to pre-select the correct data type when editing a template.
        /// </summary>
        public Dictionary<string, string> PresetPropertyDataTypes { get; set; } = new();
        
        /// <summary>
        /// Dictionary mapping original CSV column names to preset mappings.
        /// </summary>
        public Dictionary<string, PresetMappingDto> PresetMappings { get; set; } = new();
        
        /// <summary>
        /// Output column suggestions, keyed by CSV header.
        /// </summary>
        public Dictionary<string, HeaderMappingSuggestion> HeaderSuggestions { get; set; } = new();
        
        /// <summary>
        /// Sample data values per CSV column (from rows after the header).
        /// </summary>
        public Dictionary<string, List<string>> SampleData { get; set; } = new();
        
        /// <summary>
        /// Columns currently tracked as property assignments and category columns, respectively.
        /// </summary>
        public HashSet<string> ExistingPresetColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These column sets and ExistingBarcodeColumns ignore case, so "SKU" and "sku" count as
        /// the same column. The plain dictionaries above keep case-sensitive keys.
        /// </summary>
        public HashSet<string> ExistingCategoryColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// Column name → barcode type descriptor.
        /// </summary>
        public Dictionary<string, string> ExistingBarcodeColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// CSV column names that are TB-assigned template columns.
        /// </summary>
        public HashSet<string> ExistingTemplateColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// CSV column names that are TB-assigned split columns.
        /// </summary>
        public HashSet<string> ExistingSplitColumns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        
        /// <summary>
        /// The existing TB assignment for whole CSV import, if any.
        /// Used to pre-populate the whole CSV import panel on the mapping UI.
        /// </summary>
        public TemplateAssignmentEntry? ExistingWholeCsvTBAssignment { get; set; }
        
        /// <summary>
        /// Existing primary barcode column.
        /// </summary>
        public string? ExistingPrimaryBarcodeColumn { get; set; }
        
        /// <summary>
        /// Available TemplateBuilders, used in whole CSV import panel.
        /// </summary>
        public List<TemplateBuilderOption> ExistingTemplateBuilders { get; set; } = new();
    }
    
    /// <summary>
    /// View model for property-to-column mapping
    /// </summary>
    public class ColumnMapping
    {
        /// <summary>
        /// A null PropertyName means the column is not mapped to any property.
        /// </summary>
        public string CsvColumn { get; set; } = null!;
        public string? PropertyName { get; set; }
        public PropertyDataType DataType { get; set; }
    }
}
