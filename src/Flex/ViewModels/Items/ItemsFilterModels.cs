using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Request model for filtering items via AJAX
    /// </summary>
    public class ItemsFilterRequest
    {
        public int? TemplateBuilderId { get; set; }
        public bool ShowUnassigned { get; set; }
        public string? SearchTerm { get; set; }
        /// <summary>
        /// Property names map to allowed values; a null or empty map applies no property filter.
        /// </summary>
        public Dictionary<string, List<string>>? PropertyFilters { get; set; }
        public List<int>? CategoryIds { get; set; }
        
        /// <summary>
        /// Price and cost range filters.
        /// </summary>
        public decimal? MinPrice { get; set; }
        public decimal? MaxPrice { get; set; }
        public decimal? MinCost { get; set; }
        public decimal? MaxCost { get; set; }
        /// <summary>
        /// Stock status badge filter.
        /// </summary>
        public List<StockStatus>? StockStatuses { get; set; }
        public int? VendorId { get; set; }

        public string SortBy { get; set; } = "name";
        public bool SortDescending { get; set; }
        public int Page { get; set; } = 1;
        /// <summary>
        /// These arrive from the client unchecked, so a zero PageSize or a page past the end has to
        /// be handled by the caller.
        /// </summary>
        public int PageSize { get; set; } = 20;
    }

    /// <summary>
    /// Response model for filtered items (returned as JSON).
    /// </summary>
    public class ItemsFilterResponse
    {
        public List<ItemCardViewModel> Items { get; set; } = new();
        public int TotalItems { get; set; }
        public int TotalPages { get; set; }
        public int CurrentPage { get; set; }
        /// <summary>
        /// Whether the currently selected Template Builder has at least one
        /// generatable property.
        /// </summary>
        public bool SelectedTBHasGeneratableProperties { get; set; }
        /// <summary>
        /// The Template Builder this filtered result set belongs to (null for
        /// unassigned/root-level items).
        /// </summary>
        public int? SelectedTemplateBuilderId { get; set; }
    }

    /// <summary>
    /// A single editable property row for the instantiate modal.
    /// </summary>
    public class InstantiatePropertyRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Effective value after the builder-default/item-level merge (inherited
        /// from builder level, or the item's own stored value if it has one).
        /// </summary>
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// Whether this row's definition has a calculation block — drives the
        /// modal's client-side Recalculate dropdown UI.
        /// </summary>
        public bool HasCalculation { get; set; }
        /// <summary>
        /// Fixed Options list from the builder definition — populates the modal's
        /// per-row dropdown. Empty for non-Options properties.
        /// </summary>
        public List<string> BuilderOptions { get; set; } = new();
        /// <summary>
        /// The builder definition's DefaultValue (null if none), kept separate from
        /// the merged Value above.
        /// </summary>
        public string? BuilderDefault { get; set; }
        /// <summary>
        /// True when this row's definition is a local builder property rather than
        /// a universal one.
        /// </summary>
        public bool IsLocal { get; set; }
        /// <summary>
        /// True once the user has actually changed this row's value from the value
        /// it was rendered with.
        /// </summary>
        public bool IsOverwritten { get; set; }
    }

    /// <summary>
    /// View model for the instantiate modal — a one-item clone of the clicked
    /// row, editable in place.
    /// </summary>
    public class InstantiateItemViewModel
    {
        /// <summary>
        /// The Id of the item that was clicked; the clone is made from this template.
        /// </summary>
        public int ItemTemplateId { get; set; }
        public int? TemplateBuilderId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string? TemplateBuilderName { get; set; }
        public List<CategoryDisplayItem> Categories { get; set; } = new();
        // Base variation's display properties — the modal's read-only
        // "what this inherits" surface.
        public Dictionary<string, string> Properties { get; set; } = new();
        /// <summary>
        /// The clicked row's editable property set.
        /// </summary>
        public List<InstantiatePropertyRow> EditableProperties { get; set; } = new();

        public decimal? Cost { get; set; }
        public decimal? Price { get; set; }
        /// <summary>
        /// Initial quantity for this instantiation.
        /// </summary>
        public int Quantity { get; set; } = 1;

        public int? LocationId { get; set; }
        public List<LocationSelectItem> AvailableLocations { get; set; } = new();

        /// <summary>
        /// Category options offered for the clone.
        /// </summary>
        public List<Flex.ViewModels.CategorySelectionViewModel> AvailableCategories { get; set; } = new();
        /// <summary>Pre-selected from the clicked row's existing Item-level categories.</summary>
        public List<int> DirectCategoryIds { get; set; } = new();

        /// <summary>
        /// Pre-existing InventoryItem rows under this same ItemTemplate — shown as context.
        /// </summary>
        public int ExistingInventoryCount { get; set; }

        /// <summary>
        /// Generated item name with the user's current editable override values applied.
        /// </summary>
        public string? AutoGeneratedName { get; set; }
        /// <summary>
        /// True once the user has manually edited the clone's name, so name
        /// regeneration leaves a custom override alone.
        /// </summary>
        public bool IsNameOverwritten { get; set; }

        /// <summary>
        /// Inventory item count for this item.
        /// </summary>
        public int TotalInventoryItemCount { get; set; }

        /// <summary>
        /// Number of inventory items whose pricing has been overwritten.
        /// </summary>
        public int OverwrittenPricingCount { get; set; }

        public bool IsMiscItem { get; set; }
        public bool IsParentTemplate { get; set; }

        // Unit selling settings
        public bool SellByUnits { get; set; }
        public int? UnitsPerParent { get; set; }
        public string? UnitName { get; set; }
    }

    /// <summary>
    /// Request payload for loading location- or vendor-scoped item IDs with current selection/filter params.
    /// Backs the Select All button in the shared location/vendor filter modals.
    /// </summary>
    public class GetFilteredItemIdsRequest
    {
        /// <summary>
        /// Uses the same filter fields as ItemsFilterRequest but has no paging, so Select All
        /// covers every match and not just one page.
        /// </summary>
        public int? TemplateBuilderId { get; set; }
        public bool ShowUnassigned { get; set; }
        public string? SearchTerm { get; set; }
        public Dictionary<string, List<string>>? PropertyFilters { get; set; }
        public List<int>? CategoryIds { get; set; }
    }

    /// <summary>
    /// Request payload for loading pricing override info for a set of selected items.
    /// </summary>
    public class BulkEditPricingInfoRequest
    {
        /// <summary>
        /// Starts empty and not null, so an empty selection posts as an empty list.
        /// </summary>
        public List<int> ItemTemplateIds { get; set; } = new();
    }

    /// <summary>
    /// Response model for bulk edit pricing info.
    /// </summary>
    public class BulkEditPricingInfoResponse
    {
        public int SelectedItemCount { get; set; }
        public int TotalInventoryItemCount { get; set; }
        public int OverwrittenCostCount { get; set; }
        /// <summary>
        /// Cost and price overrides are counted separately, so one inventory item can appear in
        /// both counts.
        /// </summary>
        public int OverwrittenPriceCount { get; set; }
    }
}
