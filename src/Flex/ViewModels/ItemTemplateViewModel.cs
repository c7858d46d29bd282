/*
 * Template view models. The edit form has a validated name, RowVersion bytes and editable property
 * rows, with deleted property ids kept as one text value. There is also a compact list row, and a
 * details view with items, properties, barcodes and location paths.
 */
using Flex.Models;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

public class ItemTemplateViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// Name must be present and at most 100 characters; longer input fails validation with the
    /// given message.
    /// </summary>
    [Required]
    [StringLength(100, ErrorMessage = "Name cannot be longer than 100 characters.")]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public int? CategoryId { get; set; }

    public byte[]? RowVersion { get; set; }
    

    public List<ItemPropertyViewModel> Properties { get; set; } = new List<ItemPropertyViewModel>();
    
    // Tracking fields for property changes
    public string? DeletedPropertyIds { get; set; } // Comma-separated list of deleted property IDs
}

public class ItemTemplateListViewModel
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int ItemCount { get; set; }
}

public class ItemTemplateDetailsViewModel
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    /// <summary>
    /// ItemCount is a separate field from Items, so a count can be shown while Items is null.
    /// </summary>
    public int ItemCount { get; set; }
    public IEnumerable<Item>? Items { get; set; }
    
    public List<ItemPropertyViewModel> Properties { get; set; } = new List<ItemPropertyViewModel>();
    /// <summary>
    /// Maps int keys to path strings. The indexer throws KeyNotFoundException for a key that is
    /// absent, while TryGetValue does not.
    /// </summary>
    public Dictionary<int, string> LocationPaths { get; set; } = new Dictionary<int, string>();
    public List<ItemTemplateBarcodeViewModel> Barcodes { get; set; } = new();
}

public class ItemTemplateBarcodeViewModel
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string BarcodeValue { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
}
