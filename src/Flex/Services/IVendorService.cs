using Flex.Models;
using Flex.ViewModels.PurchaseOrders;

namespace Flex.Services;

/// <summary>
/// Vendor writes for the organization of the acting user: create, and update by id. Both
/// validate the request and refuse a duplicate vendor name.
/// </summary>
public interface IVendorService
{
    Task<VendorWriteResult> CreateAsync(VendorWriteRequest request, ApplicationUser actor, CancellationToken ct = default);

    Task<VendorWriteResult> UpdateAsync(int vendorId, VendorWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
}
