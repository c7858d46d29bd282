/*
 * Request and form shapes for customer work: a validated address form, the quick-create modal's
 * JSON body, a store credit refund body, and a debug answer describing a customer's email. Only
 * the address form carries validation attributes; the other shapes are plain property bags.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>Form model of the customer address create/edit pages (Customers/CreateAddress, EditAddress).</summary>
public class CustomerAddressViewModel
{
    /// <summary>
    /// An int, so it binds as 0 when the form does not post it.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Required on a non-nullable int is always satisfied, because an absent value binds as 0
    /// rather than null.
    /// </summary>
    [Required]
    public int CustomerId { get; set; }

    /// <summary>
    /// A blank name fails Required because MVC binding turns empty strings into null by default.
    /// Display supplies the label text Location Name for labels and error messages.
    /// </summary>
    [Required]
    [Display(Name = "Location Name")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(200)]
    public string? Address { get; set; }

    [Display(Name = "Address Line 2")]
    [StringLength(200)]
    public string? Address2 { get; set; }

    [StringLength(100)]
    public string? City { get; set; }

    [Display(Name = "State/Province")]
    [StringLength(50)]
    public string? State { get; set; }

    [Display(Name = "ZIP/Postal Code")]
    [StringLength(20)]
    public string? PostalCode { get; set; }

    [StringLength(100)]
    public string? Country { get; set; }

    [Display(Name = "Mailing Address")]
    public bool IsMailingAddress { get; set; }

    /// <summary>
    /// Defaults to true, so a newly built model starts active until the form posts false.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Notes has no length attribute, unlike the other text fields.
    /// </summary>
    public string? Notes { get; set; }
}

/// <summary>JSON body of <c>POST /api/Customers/CreateQuick</c> (the dashboard's new-customer modal).</summary>
public class CreateCustomerQuickDto
{
    /// <summary>
    /// No attribute checks it, so a missing or empty name binds as an empty string.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Address2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    /// <summary>
    /// Non-nullable enums: when the JSON leaves them out, they take the enum's default value.
    /// </summary>
    public CustomerType CustomerType { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    /// <summary>
    /// Nullable, so an absent tax-exempt flag stays null instead of false.
    /// </summary>
    public bool? IsTaxExempt { get; set; }
}

/// <summary>JSON body of <c>Customers/ApplyStoreCredit</c>: an overpayment refund on a job or sales order.</summary>
public class ApplyStoreCreditRequest
{
    public int CustomerId { get; set; }
    /// <summary>
    /// No range attribute, so any decimal binds as given, including zero or a negative amount.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>"Job" or "SalesOrder".</summary>
    public string? EntityType { get; set; }
    /// <summary>
    /// The id of the job or sales order that EntityType names.
    /// </summary>
    public int EntityId { get; set; }
}

/// <summary>Answer of <c>GET /api/debug/customer/{id}</c>.</summary>
public class DebugCustomerDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// The length and the three flags report on the email apart from the string itself, so an empty
    /// or whitespace-only email is visible in the answer.
    /// </summary>
    public int EmailLength { get; set; }
    public bool EmailIsNull { get; set; }
    public bool EmailIsEmpty { get; set; }
    public bool EmailIsWhiteSpace { get; set; }
}
