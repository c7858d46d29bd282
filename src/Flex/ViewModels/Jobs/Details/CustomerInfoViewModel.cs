/*
 * Holds what the job details page shows on its customer card as one flat object. The first group
 * ties the card to the job and to the viewer's rights, and the rest mirror the customer's own
 * fields.
 */
using Flex.Models;

namespace Flex.ViewModels.Jobs.Details;

/// <summary>
/// The customer card on the job details page: the job's customer as stored, plus what the viewer
/// may do with it.
/// </summary>
public class CustomerInfoViewModel
{
    public int JobId { get; set; }
    public bool CanManageCustomers { get; set; }
    public bool CanManageStoreCredit { get; set; }
    /// <summary>
    /// Set apart from CanManageStoreCredit; nothing in this class hides the balance when that flag
    /// is false.
    /// </summary>
    public decimal StoreCreditBalance { get; set; }

    public int CustomerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public CustomerStatus CustomerStatus { get; set; }
    public CustomerType CustomerType { get; set; }
    public string? PrimaryContact { get; set; }
    public string? MobilePhone { get; set; }
    public string? Address { get; set; }
    public string? Address2 { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string? TaxId { get; set; }
    /// <summary>
    /// Nullable, so a view can tell an unset value from an explicit false.
    /// </summary>
    public bool? IsTaxExempt { get; set; }
    public PriceTier PriceTier { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    public decimal CreditLimit { get; set; }
    public bool IsActive { get; set; }
    public string? WarningNotes { get; set; }
    public string? Notes { get; set; }
}
