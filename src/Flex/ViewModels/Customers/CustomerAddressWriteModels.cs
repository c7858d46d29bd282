using Flex.Models;

namespace Flex.ViewModels.Customers
{
    /// <summary>
    /// Backend-supplied input for the saved-address add / edit endpoint
    /// (<c>POST</c> / <c>PUT /api/customers/{id}/addresses[/{addressId}]</c>). The wire DTO
    /// (<c>CustomerAddressWriteRequest</c> in <c>Flex.Core.Api/Dtos/CustomerRequests.cs</c>)
    /// mirrors these fields and bridges them into the <see cref="ICustomerService.AddSavedAddressAsync"/>
    /// / <see cref="ICustomerService.UpdateSavedAddressAsync"/> service calls.
    ///
    /// <para>Every property is nullable so the endpoint's shared validator can distinguish "field
    /// missing" from "field present and blank", which the spec treats as the same error on the
    /// required-on-add fields (<see cref="Name"/>, <see cref="Address"/>) but which the endpoint
    /// must not erroneously fail with an empty string. On the optional <see cref="Address2"/> the
    /// service-side <c>Trim().NullIfEmpty()</c> collapses absent / blank into null.</para>
    /// </summary>
    public sealed class CustomerAddressWriteRequest
    {
        /// <summary>
        /// Name and Address are required only on add. Blank and missing values reach the validator
        /// unchanged, and the validator treats them as the same error.
        /// </summary>
        public string? Name { get; set; }
        public string? Address { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? PostalCode { get; set; }
        public string? Country { get; set; }

        /// <summary>
        /// Nullable so the PUT endpoint can distinguish "field absent" (treated as no change)
        /// from "field present and false" (clears the flag). The POST endpoint defaults absent
        /// to false in the service.
        /// </summary>
        public bool? IsMailingAddress { get; set; }
        /// <summary>
        /// Nullable like IsMailingAddress, so the endpoint can still tell an absent flag from one
        /// sent as false.
        /// </summary>
        public bool? IsPrimary { get; set; }
        public bool? IsActive { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Outcome from <see cref="ICustomerService.AddSavedAddressAsync"/> /
    /// <see cref="ICustomerService.UpdateSavedAddressAsync"/>. The convention matches
    /// <see cref="SalesOrderWriteResult"/>: a <see cref="Succeeded"/> convenience so the endpoint
    /// switches once on Outcome then short-circuits the success path.
    /// </summary>
    public sealed class CustomerAddressWriteResult
    {
        /// <summary>
        /// All members are init-only, so a result cannot be reassigned once the factory or
        /// initializer has built it.
        /// </summary>
        public CustomerAddressWriteOutcome Outcome { get; init; }
        public CustomerAddress? Address { get; init; }
        public string? Message { get; init; }
        public Exception? Error { get; init; }

        /// <summary>Populated on a staff-confirm gate response so the modal copy can echo the
        /// count without a second round trip. Zero on every other outcome.</summary>
        public int JobCount { get; init; }

        /// <summary>
        /// Derived from Outcome alone, so it cannot disagree with it.
        /// </summary>
        public bool Succeeded => Outcome == CustomerAddressWriteOutcome.Success;

        /// <summary>
        /// A list of tuples rather than a dictionary, so one field may carry several messages.
        /// Neither factory fills it. The property is init-only but the list itself can grow, so
        /// entries can be added after Fail.
        /// </summary>
        public List<(string field, string message)> ValidationErrors { get; init; } = new();

        /// <summary>
        /// Leaves Error null, JobCount zero and ValidationErrors empty.
        /// </summary>
        public static CustomerAddressWriteResult Ok(CustomerAddress address, string? message)
            => new() { Outcome = CustomerAddressWriteOutcome.Success, Address = address, Message = message };
        /// <summary>
        /// Address stays null and JobCount stays zero. Only an initializer can set a gate count.
        /// </summary>
        public static CustomerAddressWriteResult Fail(CustomerAddressWriteOutcome outcome, string? message = null, Exception? error = null)
            => new() { Outcome = outcome, Message = message, Error = error };
    }
}
