namespace Flex.ViewModels.Api.V1.Tags;

/// <summary>One tag as <c>GET /api/v1/tags</c> lists it.</summary>
public sealed class TagDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Name { get; set; } = "";
    public string? ColorHex { get; set; }
    public bool IsActive { get; set; }
}
