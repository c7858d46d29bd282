namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to apply a category template to an item.
    /// </summary>
    public class ApplyCategoryToItemRequest
    {
        /// <summary>
        /// Identifier of the item receiving the category template.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Identifier of the category whose property templates should be applied.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// True to also overwrite descriptions, data types, and options on properties that already exist on the item.
        /// </summary>
        public bool OverrideExistingProperties { get; set; }
    }
}
