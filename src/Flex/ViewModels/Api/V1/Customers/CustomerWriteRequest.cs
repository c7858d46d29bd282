/*
 * Carries the customer fields a client posts to create or replace a customer. Model binding fills
 * it from JSON, and the data-annotation attributes give the limits it checks. Enum properties are
 * read and written by name through JsonStringEnumConverter. ToServiceRequest then copies every
 * field one for one into a SaveCustomerRequest, so an omitted field reaches the service with the
 * default set here.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Flex.Models;
using Flex.ViewModels.Customers;

namespace Flex.ViewModels.Api.V1.Customers;

/// <summary>Body of <c>POST /api/v1/customers</c> and <c>PUT /api/v1/customers/{id}</c>: the
/// writable fields of <see cref="CustomerDto"/>, enums by name as the DTO shows them.</summary>
public sealed class CustomerWriteRequest
{
    /// <summary>
    /// [Required] rejects null and, by default, an empty string, so a body with no name fails
    /// validation.
    /// </summary>
    [Required, StringLength(200)] public string Name { get; set; } = string.Empty;
    [StringLength(200)] public string? CompanyName { get; set; }
    /// <summary>
    /// Sent by name, for example "EndCustomer"; when omitted it stays EndCustomer.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public CustomerType CustomerType { get; set; } = CustomerType.EndCustomer;
    [StringLength(100)] public string? PrimaryContact { get; set; }
    [StringLength(256)] public string? Email { get; set; }
    [StringLength(20)] public string? Phone { get; set; }
    [StringLength(20)] public string? MobilePhone { get; set; }
    [StringLength(200)] public string? Address { get; set; }
    [StringLength(200)] public string? Address2 { get; set; }
    [StringLength(100)] public string? City { get; set; }
    [StringLength(50)] public string? State { get; set; }
    [StringLength(20)] public string? PostalCode { get; set; }
    [StringLength(100)] public string? Country { get; set; }
    [StringLength(50)] public string? TaxId { get; set; }
    /// <summary>
    /// Nullable, so an omitted flag reaches the service as null rather than false.
    /// </summary>
    public bool? IsTaxExempt { get; set; }
    /// <summary>
    /// Has no initializer, so an omitted tier takes the enum's zero value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public PriceTier PriceTier { get; set; }
    /// <summary>
    /// When omitted it stays DueOnReceipt.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public PaymentTerms PaymentTerms { get; set; } = PaymentTerms.DueOnReceipt;
    public decimal CreditLimit { get; set; }
    /// <summary>
    /// Posted as Status but copied into the service request's CustomerStatus.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public CustomerStatus Status { get; set; }
    [StringLength(1000)] public string? WarningNotes { get; set; }
    /// <summary>
    /// Has no StringLength, unlike WarningNotes.
    /// </summary>
    public string? Notes { get; set; }
    /// <summary>
    /// Defaults to true, so a body without isActive arrives at the service as active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The service's own request for these fields.</summary>
    public SaveCustomerRequest ToServiceRequest() => new()
    {
        Name = Name,
        CompanyName = CompanyName,
        CustomerType = CustomerType,
        PrimaryContact = PrimaryContact,
        Email = Email,
        Phone = Phone,
        MobilePhone = MobilePhone,
        Address = Address,
        Address2 = Address2,
        City = City,
        State = State,
        PostalCode = PostalCode,
        Country = Country,
        TaxId = TaxId,
        IsTaxExempt = IsTaxExempt,
        PriceTier = PriceTier,
        PaymentTerms = PaymentTerms,
        CreditLimit = CreditLimit,
        CustomerStatus = Status,
        WarningNotes = WarningNotes,
        Notes = Notes,
        IsActive = IsActive,
    };
}
