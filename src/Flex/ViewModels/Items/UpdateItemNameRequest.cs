/*
 * Renames one item template; the new name is required and capped at 255 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

public class UpdateItemNameRequest
{
    [Required]
    public int ItemTemplateId { get; set; }

    [Required]
    [StringLength(255)]
    public string NewName { get; set; } = string.Empty;
}
