using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// View model for the Items Index page
    /// </summary>
    public class ItemsIndexViewModel
    {
        /// <summary>
        /// Currently selected Template Builder ID (null if none selected)
        /// </summary>
        public int? SelectedTemplateBuilderId { get; set; }
        
        /// <summary>
        /// Name of currently selected Template Builder
        /// </summary>
        public string? SelectedTemplateBuilderName { get; set; }
        
        /// <summary>
        /// Whether to show unassigned items (no Template Builder)
        /// </summary>
        public bool ShowUnassigned { get; set; }

        /// <summary>
        /// Decides whether generation actions are offered for the selected Template Builder.
        /// </summary>
        public bool SelectedTBHasGeneratableProperties { get; set; }
        
        /// <summary>
        /// Count of unassigned items (for badge display)
        /// </summary>
        public int UnassignedItemCount { get; set; }
        
        /// <summary>
        /// Available Template Builders with their item counts
        /// </summary>
        public List<TemplateBuilderListItem> TemplateBuilders { get; set; } = new();

        /// <summary>
        /// The organization's Template Builders for the sidebar; null when the user holds no role
        /// </summary>
        public List<Flex.Models.TemplateBuilder>? AssignedTemplateBuilders { get; set; }
        
        /// <summary>
        /// Items displayed for the current filter
        /// </summary>
        public List<ItemCardViewModel> Items { get; set; } = new();
        
        /// <summary>
        /// Applied filters
        /// </summary>
        public ItemFiltersViewModel Filters { get; set; } = new();
        
        /// <summary>
        /// Current page number (1-based)
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        
        /// <summary>
        /// Items per page
        /// </summary>
        public int PageSize { get; set; } = 20;
        
        /// <summary>
        /// Total number of items matching filter
        /// </summary>
        public int TotalItems { get; set; }
        
        /// <summary>
        /// Total number of pages
        /// </summary>
        public int TotalPages => (int)Math.Ceiling((double)TotalItems / PageSize);
        
        /// <summary>
        /// Search term from global search bar
        /// </summary>
        public string? SearchTerm { get; set; }
        
        /// <summary>
        /// Sort field (name, createddate)
        /// </summary>
        public string SortBy { get; set; } = "name";
        
        /// <summary>
        /// Sort direction (true = descending, false = ascending)
        /// </summary>
        public bool SortDescending { get; set; } = false;
    }
    
    /// <summary>
    /// Simplified Template Builder info for dropdown/selector
    /// </summary>
    public class TemplateBuilderListItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public string? Description { get; set; }
        public int PropertyCount { get; set; }
        public int GeneratedItemCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
    }
}
