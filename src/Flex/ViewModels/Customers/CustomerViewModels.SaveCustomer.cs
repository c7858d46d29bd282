using System.ComponentModel.DataAnnotations;
using Flex.Interfaces;
using Flex.Models;

namespace Flex.ViewModels.Customers;

/// <summary>
/// Input for creating or editing a customer. CustomerNumber is generated
/// server-side on create; RowVersion is used for the edit concurrency check.
/// </summary>
public class SaveCustomerRequest
{
    /// <summary>Display name. Falls back to CompanyName when blank.</summary>
    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Used as the display name when Name is blank.
    /// </summary>
    [StringLength(200)]
    public string? CompanyName { get; set; }
    /// <summary>
    /// Enum; an omitted value binds to the enum's default member.
    /// </summary>
    public CustomerType CustomerType { get; set; }
    [StringLength(100)]
    public string? PrimaryContact { get; set; }
    [EmailAddress]
    [StringLength(256)]
    public string? Email { get; set; }
    [Phone]
    [StringLength(20)]
    public string? Phone { get; set; }
    [Phone]
    [StringLength(20)]
    public string? MobilePhone { get; set; }
    [StringLength(200)]
    public string? Address { get; set; }
    [StringLength(200)]
    public string? Address2 { get; set; }
    [StringLength(100)]
    public string? City { get; set; }
    [StringLength(50)]
    public string? State { get; set; }
    [StringLength(20)]
    public string? PostalCode { get; set; }
    [StringLength(100)]
    public string? Country { get; set; }
    [StringLength(50)]
    public string? TaxId { get; set; }
    /// <summary>Null means "not tax exempt" (matches the entity's default).</summary>
    public bool? IsTaxExempt { get; set; }
    /// <summary>
    /// As with the other enums, an omitted value silently becomes the default tier.
    /// </summary>
    public PriceTier PriceTier { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    /// <summary>
    /// Takes no range attribute, so a negative value passes model validation here.
    /// </summary>
    public decimal CreditLimit { get; set; }
    /// <summary>
    /// Defaults to active, so a create that omits the field yields an active customer.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public CustomerStatus CustomerStatus { get; set; }
    [StringLength(1000)]
    public string? WarningNotes { get; set; }
    /// <summary>
    /// Takes no length limit, unlike WarningNotes.
    /// </summary>
    public string? Notes { get; set; }
    /// <summary>Concurrency token from the loaded customer (edit only).</summary>
    public byte[]? RowVersion { get; set; }
}

/// <summary>
/// Outcome of a customer create/edit. The controller maps
/// <see cref="ValidationErrors"/> onto ModelState and the outcome onto the
/// HTTP contract (Save's 200/409 shape).
/// </summary>
public class CustomerWriteResult
{
    /// <summary>
    /// On success Customer is set; on failure Message and Error may be set.
    /// </summary>
    public CustomerWriteOutcome Outcome { get; set; }
    public Customer? Customer { get; set; }
    public string? Message { get; set; }
    public Exception? Error { get; set; }
    /// <summary>
    /// Each pair is (model key, message) so the controller can add it to ModelState.
    /// </summary>
    public List<(string Key, string Message)> ValidationErrors { get; set; } = new();
    /// <summary>
    /// Ok leaves ValidationErrors empty.
    /// </summary>
    public static CustomerWriteResult Ok(Customer customer)
        => new() { Outcome = CustomerWriteOutcome.Success, Customer = customer };
    /// <summary>
    /// The validation list is not filled here; callers add the entries afterwards.
    /// </summary>
    public static CustomerWriteResult Fail(CustomerWriteOutcome outcome, string? message = null, Exception? error = null)
        => new() { Outcome = outcome, Message = message, Error = error };
}
