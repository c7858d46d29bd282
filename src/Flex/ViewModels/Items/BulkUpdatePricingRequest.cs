/*
 * Request and response for changing cost and price across many item templates at once; the
 * response counts templates updated, inventory updated and inventory skipped, and lists error
 * strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

public class BulkUpdatePricingRequest
{
    [Required]
    public List<int> ItemTemplateIds { get; set; } = new();

    /// <summary>
    /// Cost and Price are both nullable, so a request may carry only one of them.
    /// </summary>
    public decimal? Cost { get; set; }
    public decimal? Price { get; set; }
    public bool PushToExistingInventory { get; set; }
    public bool OverwriteCustomPricing { get; set; }
}

public class BulkUpdatePricingResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int UpdatedTemplateCount { get; set; }
    public int UpdatedInventoryCount { get; set; }
    public int SkippedOverwrittenCount { get; set; }
    public List<string> Errors { get; set; } = new();
}
