using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A barcode symbology an organization uses (e.g. "Code128", "UPC"), created the first time a
/// barcode of that type is added to an item.
/// </summary>
public class BarcodeType
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    [Required, StringLength(50)]
    public string Name { get; set; } = string.Empty;
    [StringLength(200)]
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
}
