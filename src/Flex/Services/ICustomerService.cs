using Flex.ViewModels.Customers;

namespace Flex.Services;

/// <summary>
/// Every call is scoped by orgId and records the acting user's id.
/// </summary>
public interface ICustomerService
{
    // === Customer CRUD ===

    // Creates a customer scoped to orgId.
    Task<CustomerWriteResult> CreateAsync(SaveCustomerRequest request, int orgId, string actorUserId,
        CancellationToken ct = default);
    Task<CustomerWriteResult> UpdateAsync(int customerId, SaveCustomerRequest request, int orgId,
        string actorUserId, CancellationToken ct = default);
    Task<CustomerDeleteResult> DeleteAsync(int customerId, int orgId, string actorUserId,
        CancellationToken ct = default);

    // === Addresses ===

    Task<CustomerAddressWriteResult> CreateAddressAsync(int customerId, CustomerAddressWriteRequest request,
        int orgId, string actorUserId, CancellationToken ct = default);
    /// <summary>
    /// customerId is optional on address update and delete, but required on create.
    /// </summary>
    Task<CustomerAddressWriteResult> UpdateAddressAsync(int addressId, CustomerAddressWriteRequest request,
        int orgId, string actorUserId, int? customerId = null, CancellationToken ct = default);
    Task<CustomerAddressWriteResult> DeleteAddressAsync(int addressId, int orgId, string actorUserId,
        int? customerId = null, CancellationToken ct = default);

    // Makes sure a customer that has addresses has one flagged primary (no-op if there are
    // no addresses, or one is already primary).
    Task EnsurePrimaryAddressAsync(int customerId, int orgId, string actorUserId,
        CancellationToken ct = default);
}
