/*
 * Holds the editable address rows and state choices for a customer form, plus a helper that turns
 * stored addresses into those rows.
 */
using Flex.Models;
using Flex.ViewModels.Customers;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels;

public class CustomerAddressRowsModel
{
    /// <summary>Form-field prefix for the bound address rows.</summary>
    public const string Prefix = "AddressRows";

    public List<CustomerAddressInput> Rows { get; set; } = new();
    public List<SelectListItem> States { get; set; } = new();

    /// <summary>
    /// Inactive addresses are dropped, and the primary address comes first, then mailing addresses,
    /// then the rest by name; for example, a non-primary mailing "Office" comes before a plain
    /// "Home".
    /// </summary>
    public static List<CustomerAddressInput> FromAddresses(IEnumerable<CustomerAddress> addresses)
        => addresses
            .Where(a => a.IsActive)
            .OrderByDescending(a => a.IsPrimary).ThenByDescending(a => a.IsMailingAddress).ThenBy(a => a.Name)
            .Select(a => new CustomerAddressInput
            {
                Id = a.Id,
                Name = a.Name,
                Address = a.Address,
                Address2 = a.Address2,
                City = a.City,
                State = a.State,
                PostalCode = a.PostalCode,
                Country = a.Country,
                IsPrimary = a.IsPrimary,
                IsMailingAddress = a.IsMailingAddress,
            })
            .ToList();
}
