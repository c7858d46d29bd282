namespace Flex.ViewModels.Api.V1.Customers;

/// <summary>DTO shape for <c>GET /api/v1/customers</c> and <c>GET /api/v1/customers/{id}</c>.</summary>
public sealed class CustomerDto
{
    /// <summary>
    /// Numeric primary key and the SyncId GUID are both exposed; the DTO never derives one from the
    /// other.
    /// </summary>
    public int Id { get; init; }
    public Guid SyncId { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <remarks>Aggregated from related Customer rows; null when no corresponding field is set.</remarks>
    public string? CompanyName { get; init; }
    public string CustomerType { get; init; } = string.Empty;
    public string? PrimaryContact { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? MobilePhone { get; init; }
    public string? Address { get; init; }
    public string? Address2 { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? PostalCode { get; init; }
    public string? Country { get; init; }
    /// <summary>
    /// PriceTier and PaymentTerms default to empty strings, so serialized output carries "" rather
    /// than null when unset.
    /// </summary>
    public string PriceTier { get; init; } = string.Empty;
    public string PaymentTerms { get; init; } = string.Empty;
    /// <remarks>
    /// Aggregated from Customer. <c>null</c> means not set on any customer-type row;
    /// <c>true</c> / <c>false</c> means at least one customer-type row has the flag explicitly set.
    /// </remarks>
    public bool? IsTaxExempt { get; init; }
    /// <summary>
    /// Monetary amounts are non-nullable decimals, so an unset value reads as 0 rather than null.
    /// </summary>
    public decimal CreditLimit { get; init; }
    public decimal CurrentBalance { get; init; }
    public decimal StoreCreditBalance { get; init; }
    public string? TaxId { get; init; }
    public string? WarningNotes { get; init; }
    public string? Notes { get; init; }
    /// <remarks>
    /// Synthesized from <c>IsActive</c>: <c>true</c> → <c>"Active"</c>, <c>false</c> → <c>"Inactive"</c>.
    /// </remarks>
    public string Status { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    /// <summary>
    /// CreatedAt is always present; UpdatedAt stays null until a change is recorded.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}

/// <summary>DTO shape for <c>GET /api/v1/customers/{id}/locations</c>.</summary>
public sealed class CustomerLocationDto
{
    public int Id { get; init; }
    public Guid SyncId { get; init; }
    /// <summary>
    /// Points back to the owning CustomerDto.Id.
    /// </summary>
    public int CustomerId { get; init; }
    /// <remarks>From <c>Customer.Name</c> (the location label). Empty when not set.</remarks>
    public string Name { get; init; } = string.Empty;
    public string? Address { get; init; }
    public string? Address2 { get; init; }
    public string? City { get; init; }
    public string? State { get; init; }
    public string? PostalCode { get; init; }
    public string? Country { get; init; }
    /// <summary>
    /// A location's mailing flag and active flag are independent booleans.
    /// </summary>
    public bool IsMailingAddress { get; init; }
    public bool IsActive { get; init; }
    public string? Notes { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
