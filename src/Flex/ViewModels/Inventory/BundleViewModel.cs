/*
 * Display data for one bundle in the inventory tree: the names of its template and location beside
 * their ids, an item count, who created it and when, and active and in-transit flags.
 */
namespace Flex.ViewModels.Inventory;

/// <summary>
/// A bundle shown under its location in the inventory tree.
/// </summary>
public class BundleViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int BundleTemplateId { get; set; }
    public string BundleTemplateName { get; set; } = string.Empty;
    public int LocationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public DateTime CreatedDate { get; set; }
    public string? CreatedBy { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Independent of IsActive, so a bundle can be active and in transit at once.
    /// </summary>
    public bool IsInTransit { get; set; }
}
