using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// View model for a single item card in the grid
    /// </summary>
    public class ItemCardViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public decimal? Price { get; set; }
        public decimal? Cost { get; set; }
        
        // Template Builder
        public int? TemplateBuilderId { get; set; }
        public string? TemplateBuilderName { get; set; }

        public bool IsMiscItem { get; set; }
        /// <summary>
        /// A parent template groups its child templates, so ChildCount is only non-zero when this
        /// is true.
        /// </summary>
        public bool IsParentTemplate { get; set; }
        /// <summary>
        /// Number of child templates of this one — only ever non-zero for an
        /// IsParentTemplate item.
        /// </summary>
        public int ChildCount { get; set; }
        
        // Categories (composite array showing source)
        public List<CategoryDisplayItem> Categories { get; set; } = new();
        
        // Inventory overview
        public int StockCount { get; set; }
        public int? LowStockThreshold { get; set; }
        public StockStatus StockStatus { get; set; }
        /// <summary>
        /// Pre-formatted text; StockCount stays the raw figure and can be negative, which
        /// StockIsNegative flags.
        /// </summary>
        public string? StockDisplay { get; set; }
        public bool StockIsNegative { get; set; }
        
        // Unit selling inputs used for display-name resolution
        public bool SellByUnits { get; set; }
        /// <summary>
        /// Only meaningful when SellByUnits is true; it converts the count for one parent item into
        /// units for display.
        /// </summary>
        public int? UnitsPerParent { get; set; }
        public string? UnitName { get; set; }
        // Dynamic Properties display.
        // Keys are property names, values are current property values.
        public Dictionary<string, string> DisplayProperties { get; set; } = new();

        public DateTime CreatedAt { get; set; }
    }

    public class CategoryDisplayItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public CategorySource Source { get; set; } = CategorySource.UserDefined;
        /// <summary>
        /// Whether this category is from the Template Builder (shown in parentheses).
        /// </summary>
        public bool IsTemplateBuilderCategory { get; set; }

        /// <summary>
        /// For sorting: TB-specific first, then TB-shared, then Item-level, then Inventory-level.
        /// </summary>
        public int DisplayOrder => Source switch
        {
            CategorySource.TBCategory => 0,
            CategorySource.TBAssigned => 1,
            CategorySource.ItemLevel => 2,
            CategorySource.InventoryLevel => 3,
            _ => 4
        };
    }
}
