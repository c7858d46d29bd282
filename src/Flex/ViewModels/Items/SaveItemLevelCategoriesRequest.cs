/*
 * Posts one item template id together with the list of category ids to save for it.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

public class SaveItemLevelCategoriesRequest
{
    [Required]
    public int ItemTemplateId { get; set; }
    [Required]
    public List<int> CategoryIds { get; set; } = new();
}
