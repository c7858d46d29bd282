/*
 * View models for reorder suggestions: low-stock items with their stock, threshold and location,
 * grouped under a vendor.
 */
namespace Flex.ViewModels
{
    public class LowStockItemViewModel
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// Starts as null despite the non-nullable type and stays null until assigned.
        /// </summary>
        public string ItemTemplateName { get; set; } = null!;
        public string Description { get; set; } = null!;
        public int CurrentStock { get; set; }
        public int ThresholdLevel { get; set; }
        public int? ReorderQuantity { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
    }

    public class VendorLowStockViewModel
    {
        /// <summary>
        /// Nullable, so a group can carry a VendorName with no vendor id.
        /// </summary>
        public int? VendorId { get; set; }
        public string VendorName { get; set; } = null!;
        public List<LowStockItemViewModel> LowStockItems { get; set; } = new();
    }
}
