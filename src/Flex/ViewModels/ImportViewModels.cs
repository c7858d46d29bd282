using System.ComponentModel.DataAnnotations;
using Flex.Models;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels
{
    /// <summary>One CSV column's mapping: the item property it fills and that property's data type (Text, Number, Date, Bool).</summary>
    public class MappingInfo
    {
        public string PropertyName { get; set; } = string.Empty;
        public string DataType { get; set; } = "Text";
    }

    /// <summary>
    /// The template builder chosen for one group of rows: Action "existing" (ExistingTemplateId/Name) or "create"
    /// (NewTemplateName).
    /// </summary>
    public class TemplateAssignmentEntry
    {
        public string? Action { get; set; }
        public int? ExistingTemplateId { get; set; }
        public string? ExistingTemplateName { get; set; }
        public string? NewTemplateName { get; set; }
    }

    public class TemplateBuilderOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int ItemCount { get; set; }
    }

    /// <summary>A correction made on the preview page: TransformationType "global", "item" or "name".</summary>
    public class TrackTransformationRequest
    {
        public int ImportJobId { get; set; }
        public string TransformationType { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public string OriginalItemName { get; set; } = string.Empty;
    }

    /// <summary>The corrections recorded for one import, saved with the import template it creates.</summary>
    public class ImportTransformations
    {
        /// <summary>Property name → old value → new value.</summary>
        public Dictionary<string, Dictionary<string, string>> GlobalTransformations { get; set; } = new();
        /// <summary>Original item name → property name → new value.</summary>
        public Dictionary<string, Dictionary<string, string>> ItemOverrides { get; set; } = new();
        /// <summary>Old item name → new item name.</summary>
        public Dictionary<string, string> NameTransformations { get; set; } = new();
    }

    public class UpdatePreviewRequest
    {
        public int ImportJobId { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
    }

    /// <summary>How the values of one split column are cut up for one template group.</summary>
    public class SplitColumnConfig
    {
        public string Delimiter { get; set; } = string.Empty;
        public List<SplitSegmentConfig> Segments { get; set; } = new();
        /// <summary>Segment index → the template builder property it fills (null: a new property).</summary>
        public Dictionary<int, int?>? ExistingPropertyMappings { get; set; }
    }

    /// <summary>One part of a split value: its property name and its type ("dimension" or other).</summary>
    public class SplitSegmentConfig
    {
        public string Name { get; set; } = string.Empty;
        public string? Type { get; set; }
        public DimensionSettings? DimensionSettings { get; set; }
    }

    public class DimensionSettings
    {
        /// <summary>"divide" or "multiply".</summary>
        public string? ConversionOperation { get; set; }
        public decimal? ConversionValue { get; set; }
        public string? UnitSuffix { get; set; }
    }

    /// <summary>Empty fields stay empty strings (not null): the duplicate checks compare them lower-cased.</summary>
    public class EditPresetViewModel
    {
        public int Id { get; set; }
        [Required, DisplayFormat(ConvertEmptyStringToNull = false)]
        public string CsvColumnName { get; set; } = string.Empty;
        [Required, DisplayFormat(ConvertEmptyStringToNull = false)]
        public string PropertyName { get; set; } = string.Empty;
        public string DataType { get; set; } = "Text";
    }

    public class PresetPropertyViewModel
    {
        public int Id { get; set; }
        public string? CsvColumnName { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public bool IsBuiltIn { get; set; }
        public bool IsLocked { get; set; }
        public string? LockedReason { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class ManagePresetsViewModel
    {
        public List<PresetPropertyViewModel> BuiltInPresets { get; set; } = new();
        public List<PresetPropertyViewModel> CustomPresets { get; set; } = new();
    }

    public class ImportResultsViewModel
    {
        public ImportJob ImportJob { get; set; } = null!;
        public List<ItemTemplate> CreatedTemplates { get; set; } = new();
    }

    public class ImportSettingsViewModel
    {
        public List<HeaderSynonym> Synonyms { get; set; } = new();
        public List<PresetProperty> PresetProperties { get; set; } = new();
        public List<SelectListItem> MappingTypes { get; set; } = new();
    }

    public class PreviewImportViewModel
    {
        public int ImportJobId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public Vendor? Vendor { get; set; }
        public Dictionary<string, MappingInfo> ColumnMappings { get; set; } = new();
        /// <summary>One row per CSV data row, keyed by property name.</summary>
        public List<Dictionary<string, string>> PreviewData { get; set; } = new();
        public List<string> ValidationErrors { get; set; } = new();
        public int TotalRows { get; set; }
        public int DisplayedRows { get; set; }
        public string? PendingTemplateName { get; set; }
        public bool HasCategoryColumns { get; set; }
        /// <summary>Preview row index → the categories that row will be filed under.</summary>
        public Dictionary<int, List<PreviewCategoryInfo>> RowCategories { get; set; } = new();
        public List<DuplicateItemInfo> Duplicates { get; set; } = new();
        public bool BulkDuplicatesOnly { get; set; }
    }

    public class PreviewCategoryInfo
    {
        public string Name { get; set; } = string.Empty;
        public bool IsNew { get; set; }
        public bool IsAncestor { get; set; }
    }

    /// <summary>A preview row whose name matches an existing item (under the same template builder).</summary>
    public class DuplicateItemInfo
    {
        public int RowIndex { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string? TBName { get; set; }
        public int ExistingItemId { get; set; }
        public string ExistingItemName { get; set; } = string.Empty;
        public List<string> ExistingCategories { get; set; } = new();
        public List<string> ImportedCategories { get; set; } = new();
    }

    public class TemplateAssignmentViewModel
    {
        public int ImportJobId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public Vendor? Vendor { get; set; }
        public List<string> TemplateColumns { get; set; } = new();
        public List<TemplateAssignmentGroup> Groups { get; set; } = new();
        public List<TemplateBuilderOption> ExistingTemplateBuilders { get; set; } = new();
        public Dictionary<string, TemplateAssignmentEntry>? ExistingAssignment { get; set; }
    }

    /// <summary>Rows sharing one combination of template column values; Key joins them with '|'.</summary>
    public class TemplateAssignmentGroup
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public int RowCount { get; set; }
        public List<TemplateAssignmentExample> Examples { get; set; } = new();
    }

    public class TemplateAssignmentExample
    {
        public string ItemName { get; set; } = string.Empty;
        public Dictionary<string, string> ColumnValues { get; set; } = new();
    }
}

namespace Flex.ViewModels.Imports.Import
{
    public class SplitColumnsViewModel
    {
        public int ImportJobId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public Vendor? Vendor { get; set; }
        public List<string> SplitColumns { get; set; } = new();
        /// <summary>Split column → its rows grouped by template builder assignment.</summary>
        public Dictionary<string, List<SplitColumnTBGroup>> ColumnTBGroups { get; set; } = new();
        public string? ExistingConfigJson { get; set; }
    }

    public class SplitColumnTBGroup
    {
        public string TBKey { get; set; } = string.Empty;
        public string TBDisplayName { get; set; } = string.Empty;
        public bool IsExistingTB { get; set; }
        public int? ExistingTBId { get; set; }
        public List<ExistingTBPropertyInfo> ExistingProperties { get; set; } = new();
        public List<string> SampleValues { get; set; } = new();
        public List<string> AllUniqueValues { get; set; } = new();
        public List<SplitColumnExample> Examples { get; set; } = new();
    }

    public class ExistingTBPropertyInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public List<string> ExistingOptions { get; set; } = new();
    }

    public class SplitColumnExample
    {
        public string ItemName { get; set; } = string.Empty;
        public string ColumnValue { get; set; } = string.Empty;
    }
}
