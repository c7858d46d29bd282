/*
 * Kit edit form: a required name, an optional description, RowVersion bytes, and kit item rows
 * that can nest their own child items.
 */
using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

public class KitViewModel
{
    public int Id { get; set; }

    [Required]
    [Display(Name = "Kit Name")]
    public string Name { get; set; } = null!;
    
    [Display(Name = "Description")]
    public string? Description { get; set; }
    
    public byte[]? RowVersion { get; set; }
    
    public List<KitItemViewModel> Items { get; set; } = new List<KitItemViewModel>();
}
