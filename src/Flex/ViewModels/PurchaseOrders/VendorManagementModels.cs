using Flex.Models;

namespace Flex.ViewModels.PurchaseOrders;

/// <summary>
/// Admin input for creating or editing a vendor. <see cref="IsActive"/> is ignored
/// by the create path (new vendors start active) and honoured by edit.
/// </summary>
public sealed class VendorWriteRequest
{
    /// <summary>
    /// Every field is nullable, so this type enforces no required value; a null Name can arrive for
    /// create and edit alike.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Website { get; set; }
    public string? DefaultShippingCompany { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>Result envelope for a vendor create/edit/toggle operation.</summary>
public sealed class VendorWriteResult
{
    public VendorWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? ErrorField { get; init; }
    public Vendor? Vendor { get; init; }
}
