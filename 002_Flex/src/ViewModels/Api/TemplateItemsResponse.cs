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
}
