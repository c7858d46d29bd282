using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// View model for filter state and available filter options
    /// </summary>
    public class ItemFiltersViewModel
    {
        /// <summary>
        /// Property filters with available values from selected Template Builder
        /// </summary>
        public List<PropertyFilterViewModel> PropertyFilters { get; set; } = new();
        
        /// <summary>
        /// Selected property filter values
        /// Key = property name, Value = list of selected values
        /// </summary>
        public Dictionary<string, List<string>> SelectedPropertyValues { get; set; } = new();
        
        /// <summary>
        /// Available categories for filtering
        /// </summary>
        public List<CategoryFilterItem> AvailableCategories { get; set; } = new();
        
        /// <summary>
        /// Selected category IDs
        /// </summary>
        public List<int> SelectedCategoryIds { get; set; } = new();

        /// <summary>
        /// Selected stock status filters.
        /// </summary>
        public List<StockStatus>? SelectedStockStatuses { get; set; }

        /// <summary>
        /// Vendors for filtering
        /// </summary>
        public List<VendorFilterItem> AvailableVendors { get; set; } = new();
        
        /// <summary>
        /// Price range filter
        /// </summary>
        public decimal? MinPrice { get; set; }
        /// <summary>
        /// Either bound can be null, which leaves that side of the range open.
        /// </summary>
        public decimal? MaxPrice { get; set; }

        /// <summary>
        /// A Template Builder's property names with the distinct values its items hold
        /// </summary>
        public Dictionary<string, List<string>> PropertyValues { get; set; } = new();
        /// <summary>
        /// Category names used by a Template Builder's items, and each parent name with its child names
        /// </summary>
        public List<string> Categories { get; set; } = new();
        public Dictionary<string, List<string>> CategoryHierarchy { get; set; } = new();
        /// <summary>
        /// Lowest and highest unit price among the items; null when none parses
        /// </summary>
        public PriceRange? PriceRange { get; set; }
    }

    public class PriceRange
    {
        public decimal Min { get; set; }
        public decimal Max { get; set; }
    }
    
    /// <summary>
    /// A single property filter with its available options
    /// </summary>
    public class PropertyFilterViewModel
    {
        public string PropertyName { get; set; } = string.Empty;
        public List<string> Options { get; set; } = new(); // Available values from TB/items
        public List<string> SelectedOptions { get; set; } = new(); // Currently selected
    }
    
    /// <summary>
    /// Category filter item with selection state
    /// </summary>
    public class CategoryFilterItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
        public int? ParentCategoryId { get; set; } // For hierarchical display
    }
    
    /// <summary>
    /// Vendor filter item
    /// </summary>
    public class VendorFilterItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
