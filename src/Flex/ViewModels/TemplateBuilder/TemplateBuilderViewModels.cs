/*
 * Defines forms, AJAX request bodies and page models for building item templates from properties
 * and their options, then generating item variations as combinations of chosen options. Properties
 * hold ordered options, and options can be limited to categories; in the request types a null
 * category list means all categories. Generation runs in two steps: a preview request returns
 * counts and names of new, existing and deactivated items, then a generate request repeats the
 * option choice as a map from property id to option ids, adding flags to sync categories and
 * pricing and to restore deactivated items. Other types cover reordering, renaming, assigning
 * unassigned item templates and the index and details pages.
 */
using Flex.Models;
using Flex.ViewModels.Items;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.TemplateBuilder
{
    public class OptionViewModel
    {
        public int Id { get; set; }

        /// <summary>
        /// The same Required and 255-character rules appear on AddOptionViewModel.Value, while
        /// AddOptionAjaxRequest.Value and EditOptionValueRequest.NewValue carry no attributes.
        /// </summary>
        [Required(ErrorMessage = "Option value is required")]
        [StringLength(255, ErrorMessage = "Option value cannot exceed 255 characters")]
        [Display(Name = "Value")]
        public string Value { get; set; } = string.Empty;

        public int DisplayOrder { get; set; }

        [Display(Name = "Hidden")]
        public bool IsHidden { get; set; }

        /// <summary>
        /// Never null by default here, unlike the nullable CategoryIds on the request types where
        /// null means all categories.
        /// </summary>
        public List<int> CategoryIds { get; set; } = new(); // Explicit category assignments
        /// <summary>
        /// Kept beside CategoryIds for display only; nothing here ties the two lists' lengths or
        /// order together.
        /// </summary>
        public List<string> CategoryNames { get; set; } = new(); // For display
    }
    public class GlobalCategoryViewModel
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
    }

    public class AddPropertyViewModel
    {
        public int TemplateBuilderId { get; set; }

        [Required(ErrorMessage = "Property name is required")]
        [StringLength(255, ErrorMessage = "Property name cannot exceed 255 characters")]
        [Display(Name = "Property Name")]
        public string PropertyName { get; set; } = string.Empty;

        [Display(Name = "Data Type")]
        public PropertyDataType DataType { get; set; }

        [Display(Name = "Exclude From Name")]
        public bool ExcludeFromName { get; set; }

        [Display(Name = "Exclude From Combinations")]
        public bool ExcludeFromCombinations { get; set; }

        [Display(Name = "Default Value")]
        public string? DefaultValue { get; set; }

        [Display(Name = "Options")]
        public string? Options { get; set; } // JSON array for Radio/Dropdown

        public string? ReturnAction { get; set; } // Optional: "View" or "NewVariation"
    }

    public class AddOptionViewModel
    {
        public int PropertyId { get; set; }
        public string PropertyName { get; set; } = string.Empty;

        [Required(ErrorMessage = "Option value is required")]
        [StringLength(255, ErrorMessage = "Option value cannot exceed 255 characters")]
        [Display(Name = "Value")]
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no validation attributes, so data annotations will not reject an empty Value posted this
    /// way.
    /// </summary>
    public class AddOptionAjaxRequest
    {
        public int PropertyId { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    public class AssignOptionCategoriesRequest
    {
        public int OptionId { get; set; }
        /// <summary>
        /// Must stay nullable; a non-nullable list with a default would lose the all-categories
        /// case.
        /// </summary>
        public List<int>? CategoryIds { get; set; } // NULL = All Categories
    }

    public class GenerateVariationsViewModel
    {
        public int TemplateBuilderId { get; set; }
        public string TemplateBuilderName { get; set; } = string.Empty;

        [Display(Name = "Cost")]
        [DataType(DataType.Currency)]
        public decimal? Cost { get; set; }

        [Display(Name = "Price")]
        [DataType(DataType.Currency)]
        public decimal? Price { get; set; }

        public List<GeneratePropertyViewModel> Properties { get; set; } = new();
    }

    public class GeneratePropertyViewModel
    {
        public int PropertyId { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public bool ExcludeFromCombinations { get; set; }
        public List<GenerateOptionViewModel> Options { get; set; } = new();
    }

    public class GenerateOptionViewModel
    {
        public int OptionId { get; set; }
        public string Value { get; set; } = string.Empty;
        public List<string> CategoryNames { get; set; } = new();
        public bool IsSelected { get; set; }
    }

    public class GenerationPreviewViewModel
    {
        /// <summary>
        /// Counts are stored apart from the item lists, so NewCount matches NewItems.Count only if
        /// the builder sets both.
        /// </summary>
        public int NewCount { get; set; }
        public int ExistingCount { get; set; }
        public int DeactivatedCount { get; set; }
        public List<PreviewItemInfo> NewItems { get; set; } = new();
        public List<PreviewItemInfo> ExistingItems { get; set; } = new();
        public List<PreviewItemInfo> DeactivatedItems { get; set; } = new();

        /// <summary>
        /// Each read projects the list into a new List, so reading inside a loop allocates again
        /// every time.
        /// </summary>
        public List<string> NewItemNames => NewItems.Select(i => i.Name).ToList();
        public List<string> ExistingItemNames => ExistingItems.Select(i => i.Name).ToList();
        public List<string> DeactivatedItemNames => DeactivatedItems.Select(i => i.Name).ToList();
        /// <summary>
        /// Sums the three stored counts, not the list lengths: 4 new, 2 existing and 1 deactivated
        /// give 7.
        /// </summary>
        public int TotalCombinations => NewCount + ExistingCount + DeactivatedCount;
    }

    public class PreviewItemInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<string> CategoryNames { get; set; } = new();
    }

    public class GenerateVariationsRequest
    {
        public int TemplateBuilderId { get; set; }
        public decimal? Cost { get; set; }
        public decimal? Price { get; set; }
        /// <summary>
        /// These flags exist only on the generate step; PreviewVariationsRequest has no such
        /// fields.
        /// </summary>
        public bool SyncCategoriesToExisting { get; set; }
        public bool SyncPricingToExisting { get; set; }
        public bool RestoreDeactivated { get; set; }
        /// <summary>
        /// A property absent from the map and one mapped to an empty list are different dictionary
        /// states; for example {3: [10, 11], 5: [20]} picks two options of property 3 and one of
        /// property 5.
        /// </summary>
        public Dictionary<int, List<int>> SelectedOptions { get; set; } = new(); // PropertyId -> OptionIds
    }

    public class PreviewVariationsRequest
    {
        public int TemplateBuilderId { get; set; }
        /// <summary>
        /// Same shape as GenerateVariationsRequest.SelectedOptions, so one selection can feed both
        /// preview and generation.
        /// </summary>
        public Dictionary<int, List<int>> SelectedOptions { get; set; } = new(); // PropertyId -> OptionIds
    }

    public class ReorderRequest
    {
        /// <summary>
        /// Only the sequence of ids is sent, with no order numbers; for [7, 3, 9] the list itself
        /// is the whole ordering.
        /// </summary>
        public List<int> OrderedIds { get; set; } = new();
    }

    public class ChangeDatatypeRequest
    {
        public int PropertyId { get; set; }
        public PropertyDataType NewDataType { get; set; }
    }

    public class EditOptionValueRequest
    {
        public int OptionId { get; set; }
        public string NewValue { get; set; } = string.Empty;
    }

    public class UpdateGlobalCategoriesRequest
    {
        public int TemplateBuilderId { get; set; }
        public List<int>? CategoryIds { get; set; } // NULL = All Categories
    }

    public class UnassignedItemsViewModel
    {
        public List<UnassignedItemViewModel> Items { get; set; } = new();
        public List<TemplateBuilderListItem> AvailableTemplateBuilders { get; set; } = new();
    }

    public class AssignItemsRequest
    {
        public int TemplateBuilderId { get; set; }
        public List<int> ItemTemplateIds { get; set; } = new();
    }

    public class CreateFromItemsRequest
    {
        [Required(ErrorMessage = "Name is required")]
        [StringLength(255)]
        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }
        public List<int> ItemTemplateIds { get; set; } = new();
    }

    public class PreviewCategoryRemovalRequest
    {
        public int TemplateBuilderId { get; set; }
        public int? OptionId { get; set; }
        public List<int> CurrentCategoryIds { get; set; } = new();
        /// <summary>
        /// Both the current and the new lists travel together, so the categories dropped can be
        /// found as those in CurrentCategoryIds but not in NewCategoryIds: [1, 2, 3] to [2] drops 1
        /// and 3.
        /// </summary>
        public List<int> NewCategoryIds { get; set; } = new();
    }

    public class SoftDeletePropertyRequest
    {
        public int PropertyId { get; set; }
    }

    /// <summary>
    /// Shares its name with the int TemplateBuilderId properties on other types in this namespace;
    /// those properties are plain ints and do not refer to this class.
    /// </summary>
    public class TemplateBuilderId
    {
        public int Id { get; set; }
    }

    public class TemplateBuilderIndexViewModel
    {
        public List<TemplateBuilderListItem> TemplateBuilders { get; set; } = new();
        public int UnassignedItemCount { get; set; }
    }

    public class DeletedTemplateBuildersViewModel
    {
        public List<TemplateBuilderListItem> TemplateBuilders { get; set; } = new();
    }

    public class TemplateBuilderCreateViewModel
    {
        [Required(ErrorMessage = "Name is required")]
        [StringLength(255)]
        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }
    }

    public class TemplateBuilderEditViewModel
    {
        public int Id { get; set; }

        [Required(ErrorMessage = "Name is required")]
        [StringLength(255)]
        public string Name { get; set; } = string.Empty;

        public string? Description { get; set; }
        public bool AdminOnlyCost { get; set; }
        public bool AdminOnlyPrice { get; set; }
        public List<int> GlobalCategoryIds { get; set; } = new();
        public List<CategorySelectItem> AvailableCategories { get; set; } = new();
        public List<PropertyViewModel> Properties { get; set; } = new();
    }

    public class TemplateBuilderDetailsViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool AdminOnlyCost { get; set; }
        public bool AdminOnlyPrice { get; set; }
        public decimal? LastUsedCost { get; set; }
        public decimal? LastUsedPrice { get; set; }
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int GeneratedItemCount { get; set; }
        public int DeletedPropertyCount { get; set; }
        public List<PropertyViewModel> Properties { get; set; } = new();
        public List<GlobalCategoryViewModel> GlobalCategories { get; set; } = new();
        public List<CategorySelectItem> AvailableCategories { get; set; } = new();
    }

    public class PropertyViewModel
    {
        public int Id { get; set; }
        public string PropertyName { get; set; } = string.Empty;
        public PropertyDataType DataType { get; set; }
        public bool ExcludeFromName { get; set; }
        public bool ExcludeFromCombinations { get; set; }
        public string? DefaultValue { get; set; }
        public int DisplayOrder { get; set; }
        public List<OptionViewModel> Options { get; set; } = new();
    }

    /// <summary>
    /// One category in the hierarchical picker: Level is its depth from the root.
    /// </summary>
    public class CategorySelectItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int? ParentCategoryId { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Stored tree links beside ParentCategoryId; nothing here keeps them in step with it or
        /// with Level.
        /// </summary>
        public List<int> AncestorIds { get; set; } = new();
        public List<int> DescendantIds { get; set; } = new();
    }

    public class UpdateBasicInfoRequest
    {
        public int Id { get; set; }
        /// <summary>
        /// Both fields are nullable and carry no validation attributes, so a request may send
        /// either one alone.
        /// </summary>
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    public class UnassignedItemViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? CategoryName { get; set; }
        public int PropertyCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class GenerationResultViewModel
    {
        public bool Success { get; set; }
        public int CreatedCount { get; set; }
        /// <summary>
        /// Nothing here ties Success to Errors being empty or to the counts, so check each field
        /// rather than inferring one from another.
        /// </summary>
        public int SkippedCount { get; set; }
        public List<string> Errors { get; set; } = new();
        public string? Message { get; set; }
    }
}
