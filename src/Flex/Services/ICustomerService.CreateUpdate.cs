namespace Flex.Services;

using System.Threading;
using System.Threading.Tasks;
using Flex.ViewModels.Customers;

/// <summary>
/// The single write path for customer create/edit. The web app's Edit form,
/// quick-add dialog, and CSV import all call this instead of assigning a
/// <c>Customer</c> entity directly.
/// <para>
/// With one shared contract
/// (<see cref="Flex.ViewModels.Customers.SaveCustomerRequest"/>) and one
/// executor, every caller gets the same behavior for every field.
/// </para>
/// </summary>
public interface ICustomerService
{
    /// <summary>
    /// All customer writes go through these two methods so the form, quick-add and CSV import share
    /// one rule set; the organization id scopes the write.
    /// </summary>
    Task<CustomerWriteResult> CreateAsync(SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default);
    /// <summary>
    /// The customer id is used together with orgId, so a customer from another organization is not
    /// updated through this call.
    /// </summary>
    Task<CustomerWriteResult> UpdateAsync(int customerId, SaveCustomerRequest request, int orgId, string actorUserId, CancellationToken ct = default);
}
