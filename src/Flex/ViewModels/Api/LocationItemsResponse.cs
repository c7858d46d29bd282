/*
 * Shapes for a JSON reply listing what sits at a location, with loose items and bundles as two
 * separate lists. A flag and a count tell how many locations the lookup covered. Both lists are
 * nullable, and an Error text can ride alongside the Success flag.
 */
namespace Flex.ViewModels.Api
{
    public class LocationItemsResponse
    {
        public bool Success { get; set; }
        public List<ItemDto>? Items { get; set; }
        public List<BundleDto>? Bundles { get; set; }
        /// <summary>
        /// These two describe the scope of the lookup, not the lists. They read false and 0 when
        /// never set.
        /// </summary>
        public bool IncludesChildLocations { get; set; }
        public int LocationCount { get; set; }
        public string? Error { get; set; }
    }

    public class BundleDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool IsBundle { get; set; }
        public string? BundleTemplateName { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
        public string? LocationShortName { get; set; }
        /// <summary>
        /// ItemCount is stored as given and not computed from any list, since this class does no
        /// counting.
        /// </summary>
        public int ItemCount { get; set; }
    }

    /// <summary>An item at a location, as the location item lookups list it.</summary>
    public class ItemDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
        public string? LocationPath { get; set; }
        public int? TemplateId { get; set; }
        public string? TemplateName { get; set; }
        public int Quantity { get; set; }
    }
}
