namespace Flex.ViewModels.Api
{
    /// <summary>
    /// LocationCount counts the locations searched, which can exceed one when
    /// IncludesChildLocations is true.
    /// </summary>
    public class LocationItemsResponse
    {
        public bool Success { get; set; }
        public List<ItemDto>? Items { get; set; }
        public List<BundleDto>? Bundles { get; set; }
        public bool IncludesChildLocations { get; set; }
        public int LocationCount { get; set; }
        public string? Error { get; set; }
    }

    public class BundleDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// IsBundle tells bundles apart from plain items in the same payload.
        /// </summary>
        public bool IsBundle { get; set; }
        public string? BundleTemplateName { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
        public string? LocationShortName { get; set; }
        public int ItemCount { get; set; }
    }
}
