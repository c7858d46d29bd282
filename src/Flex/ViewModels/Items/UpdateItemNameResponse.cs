/*
 * Rename outcome with a message, a count of inventory items updated, and optional error strings.
 */
namespace Flex.ViewModels.Items;

public class UpdateItemNameResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int UpdatedInventoryItemCount { get; set; }
    public List<string>? Errors { get; set; }
}
