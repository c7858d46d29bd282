namespace Flex.ViewModels.Api
{
    public class TemplateItemsResponse
    {
        public bool Success { get; set; }
        public List<TemplateItemDto>? Items { get; set; }
        public TemplateDto? Template { get; set; }
        public string? Error { get; set; }
    }

    public class TemplateDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Source and destination are both nullable, so a template may name only one end of a
        /// transfer.
        /// </summary>
        public int? SourceLocationId { get; set; }
        public string? SourceLocationName { get; set; }
        public int? DestinationLocationId { get; set; }
        public string? DestinationLocationName { get; set; }
    }

    /// <summary>
    /// A stock item matching a line of a transfer template's bundle or kit; Source names which
    /// ("BundleTemplate" or "Kit") and SourceId its id.
    /// </summary>
    public class TemplateItemDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? CategoryId { get; set; }
        public string? Category { get; set; }
        public int? LocationId { get; set; }
        public string? LocationPath { get; set; }
        public int Quantity { get; set; }
        public string? Source { get; set; }
        public int? SourceId { get; set; }
        public string? SourceName { get; set; }
    }
}
