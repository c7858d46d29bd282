/*
 * Carries a request to create inventory from several item templates at once, and its result: how
 * many items were created, how many templates were processed, and any error strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

public class BulkCreateInventoryRequest
{
    [Required]
    public List<int> ItemTemplateIds { get; set; } = new();

    /// <summary>
    /// Quantity must fall between 1 and 100 inclusive, so zero or a negative value fails
    /// validation.
    /// </summary>
    [Required]
    [Range(1, 100)]
    public int Quantity { get; set; }

    public int? LocationId { get; set; }
}

public class BulkCreateInventoryResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int CreatedCount { get; set; }
    public int TemplateCount { get; set; }
    public List<string> Errors { get; set; } = new();
}
