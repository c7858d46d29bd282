/*
 * Shapes for a JSON reply listing the items of a kit: a success flag, an optional error text, the
 * kit's own id, name and description, and one entry per item. Every reference and list member is
 * nullable, so a reply may omit any of them.
 */
namespace Flex.ViewModels.Api
{
    public class KitItemsResponse
    {
        public bool Success { get; set; }
        public List<KitItemDto>? Items { get; set; }
        public KitDto? Kit { get; set; }
        public string? Error { get; set; }
    }

    public class KitItemDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public int? LocationId { get; set; }
        public string? LocationName { get; set; }
        /// <summary>
        /// Quantity, MaxQuantity and KitQuantity are plain ints, so an unset one reads as 0 and
        /// never as null, unlike the nullable category, location and source ids.
        /// </summary>
        public int Quantity { get; set; }
        public int MaxQuantity { get; set; }
        public int KitQuantity { get; set; }
        public string? KitItemName { get; set; }
        public string? Source { get; set; }
        public int? SourceId { get; set; }
        public string? SourceName { get; set; }
        public List<int>? ItemIds { get; set; }
    }

    public class KitDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }
}
