/*
 * JSON reply carrying locations as a flat list, where each entry names its parent by a nullable
 * id.
 */
namespace Flex.ViewModels.Api
{
    public class LocationTreeResponse
    {
        public bool Success { get; set; }
        public List<LocationDto>? Locations { get; set; }
        public string? Error { get; set; }
    }

    public class LocationDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int? ParentLocationId { get; set; }
    }
}
