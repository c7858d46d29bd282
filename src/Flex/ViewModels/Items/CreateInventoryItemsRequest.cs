/*
 * Request and response for creating inventory items from one template, with optional cost and
 * price and three pricing flags that all default to off; the response lists the created ids.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Items;

public class CreateInventoryItemsRequest
{
    [Required]
    public int ItemTemplateId { get; set; }

    /// <summary>
    /// Defaults to 1 when omitted; any value outside 1 to 100 fails validation.
    /// </summary>
    [Range(1, 100)]
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// The destination location id (numeric only), or null.
    /// </summary>
    public int? LocationId { get; set; }
    public decimal? Cost { get; set; }
    public decimal? Price { get; set; }
    public bool SaveToTemplate { get; set; } = false;
    public bool PropagateToExisting { get; set; } = false;
    public bool OverwriteCustomPricing { get; set; } = false;
}

public class CreateInventoryItemsResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int CreatedCount { get; set; }
    public List<int> CreatedItemIds { get; set; } = new();
    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
}
