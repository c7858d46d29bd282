namespace Flex.ViewModels.Items
{
    /// <summary>
    /// View model for the deactivated items landing page
    /// Items that have been deactivated with their deactivation metadata
    /// </summary>
    public class DeactivatedItemViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public List<CategoryDisplayItem> Categories { get; set; } = new();
        public int? TemplateBuilderId { get; set; }
        public string? TemplateBuilderName { get; set; }
        /// <summary>
        /// Not nullable, since every row on this page has already been deactivated.
        /// </summary>
        public DateTime DeactivatedAt { get; set; }
        /// <summary>
        /// Inventory rows still under the deactivated item, shown as context.
        /// </summary>
        public int InventoryCount { get; set; }
    }

    /// <summary>
    /// The Deactivated page: the organization's deactivated item templates and the category tree
    /// they are grouped under.
    /// </summary>
    public class DeactivatedItemsGridViewModel
    {
        public List<Flex.Models.ItemTemplate> Items { get; set; } = new();
        public List<CategorySelectionViewModel> CategoryTree { get; set; } = new();
    }
}
