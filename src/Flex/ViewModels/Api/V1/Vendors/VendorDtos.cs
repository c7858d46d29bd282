/*
 * Vendor API shapes: an immutable positional record returned for each vendor, and one mutable
 * request body that both create and patch bind.
 */
namespace Flex.ViewModels.Api.V1.Vendors;

/// <summary>One vendor in <c>/api/v1/vendors</c>.</summary>
public sealed record VendorDto(
    int Id,
    Guid SyncId,
    string Name,
    string? Description,
    string? ContactName,
    string? ContactEmail,
    string? ContactPhone,
    string? Website,
    string? DefaultShippingCompany,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>Body of <c>POST /api/v1/vendors</c> and <c>PATCH /api/v1/vendors/{id}</c>.</summary>
public sealed class VendorWriteApiRequest
{
    /// <summary>
    /// Every field is nullable, so a field left out of the JSON binds as null. An explicit null and
    /// an absent field look the same here.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Website { get; set; }
    public string? DefaultShippingCompany { get; set; }
    /// <summary>
    /// A nullable bool, so a missing active flag stays null instead of defaulting to false.
    /// </summary>
    public bool? IsActive { get; set; }
}
