using Flex.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents a customer entity in the system.
    /// Customers can be linked to sessions, orders, jobs, etc.
    /// </summary>
    public class Customer : ISyncable
    {
        /// <summary>
        /// Gets or sets the primary key.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the customer's full name.
        /// Required for contact persons, or business name for businesses.
        /// </summary>
        [Required]
        [Display(Name = "Customer Name")]
        [StringLength(200)]
        public string Name { get; set; }



        /// <summary>
        /// Gets or sets the company/business name.
        /// </summary>
        [Display(Name = "Company Name")]
        [StringLength(200)]
        public string? CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the customer type classification.
        /// </summary>
        [Display(Name = "Customer Type")]
        public CustomerType CustomerType { get; set; } = CustomerType.EndCustomer;



        /// <summary>
        /// Gets or sets the primary contact name (for business customers).
        /// </summary>
        [Display(Name = "Primary Contact")]
        [StringLength(100)]
        public string? PrimaryContact { get; set; }

        /// <summary>
        /// Gets or sets the customer's email address.
        /// </summary>
        [Display(Name = "Email")]
        [EmailAddress]
        [StringLength(256)]
        public string? Email { get; set; }

        /// <summary>
        /// Gets or sets the customer's phone number.
        /// </summary>
        [Display(Name = "Phone")]
        [Phone]
        [StringLength(20)]
        public string? Phone { get; set; }

        /// <summary>
        /// Gets or sets the customer's mobile phone number.
        /// </summary>
        [Display(Name = "Mobile Phone")]
        [Phone]
        [StringLength(20)]
        public string? MobilePhone { get; set; }

        /// <summary>
        /// Gets or sets the customer's address.
        /// </summary>
        [Display(Name = "Address")]
        [StringLength(200)]
        public string? Address { get; set; }

        /// <summary>
        /// Gets or sets the customer's secondary address line.
        /// </summary>
        [Display(Name = "Address Line 2")]
        [StringLength(200)]
        public string? Address2 { get; set; }

        /// <summary>
        /// Gets or sets the customer's city.
        /// </summary>
        [Display(Name = "City")]
        [StringLength(100)]
        public string? City { get; set; }

        /// <summary>
        /// Gets or sets the customer's state/province.
        /// </summary>
        [Display(Name = "State/Province")]
        [StringLength(50)]
        public string? State { get; set; }

        /// <summary>
        /// Gets or sets the customer's postal/ZIP code.
        /// </summary>
        [Display(Name = "ZIP/Postal Code")]
        [StringLength(20)]
        public string? PostalCode { get; set; }

        /// <summary>
        /// Gets or sets the customer's country.
        /// </summary>
        [Display(Name = "Country")]
        [StringLength(100)]
        public string? Country { get; set; }

        /// <summary>
        /// Gets or sets the customer's tax ID (SSN, EIN, VAT number, etc.).
        /// </summary>
        [Display(Name = "Tax ID")]
        [StringLength(50)]
        public string? TaxId { get; set; }

        /// <summary>
        /// Gets or sets whether the customer is tax exempt.
        /// </summary>
        [Display(Name = "Tax Exempt")]
        public bool? IsTaxExempt { get; set; }

        /// <summary>
        /// Gets or sets the customer's price tier/pricing level.
        /// </summary>
        [Display(Name = "Price Tier")]
        public PriceTier PriceTier { get; set; } = PriceTier.Standard;

        /// <summary>
        /// Gets or sets the customer's payment terms.
        /// </summary>
        [Display(Name = "Payment Terms")]
        public PaymentTerms PaymentTerms { get; set; } = PaymentTerms.DueOnReceipt;

        /// <summary>
        /// Gets or sets the customer's credit limit.
        /// </summary>
        [Display(Name = "Credit Limit")]
        [DataType(DataType.Currency)]
        public decimal CreditLimit { get; set; } = 0.00m;

        /// <summary>
        /// Gets or sets the current outstanding balance.
        /// </summary>
        [Display(Name = "Current Balance")]
        [DataType(DataType.Currency)]
        public decimal CurrentBalance { get; set; } = 0.00m;

        /// <summary>
        /// Gets or sets the store credit balance (amount owed to customer).
        /// </summary>
        [Display(Name = "Store Credit Balance")]
        [DataType(DataType.Currency)]
        public decimal StoreCreditBalance { get; set; } = 0.00m;


        /// <summary>
        /// Gets or sets whether the customer is active.
        /// </summary>
        [Display(Name = "Is Active")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the customer is soft-deleted.
        /// When true, the customer should be filtered out of all normal queries.
        /// </summary>
        public bool IsDeleted { get; set; } = false;

        /// <summary>
        /// Gets or sets when the customer was deleted.
        /// </summary>
        public DateTime? DeletedDate { get; set; }

        /// <summary>
        /// Gets or sets who deleted the customer.
        /// </summary>
        public string? DeletedBy { get; set; }




        /// <summary>
        /// Gets or sets the customer's status (Normal, Warning, or Blacklist).
        /// Determines whether orders are allowed and what prompts to show.
        /// </summary>
        [Display(Name = "Customer Status")]
        public CustomerStatus CustomerStatus { get; set; } = CustomerStatus.None;

        /// <summary>
        /// Gets or sets notes about warning/blacklist status (shown in warning prompts).
        /// </summary>
        [Display(Name = "Warning Notes")]
        [StringLength(1000)]
        public string? WarningNotes { get; set; }

        /// <summary>
        /// Gets or sets whether the customer holds a membership (member pricing applies while active).
        /// </summary>
        [Display(Name = "Member")]
        public bool IsMember { get; set; } = false;

        /// <summary>
        /// Gets or sets the date the membership expires (inclusive); null means no expiry.
        /// </summary>
        [Display(Name = "Membership Expires On")]
        public DateTime? MembershipExpiresOn { get; set; }



        /// <summary>
        /// Gets or sets store credit notes.
        /// </summary>
        [Display(Name = "Store Credit Notes")]
        public string? StoreCreditNotes { get; set; }

        /// <summary>
        /// Gets or sets the lead source (how the customer came to the organization).
        /// </summary>
        public int? LeadSourceId { get; set; }

        /// <summary>
        /// SyncId of the lead source for cross-database sync.
        /// </summary>
        public Guid? LeadSourceSyncId { get; set; }

        public LeadSource? LeadSource { get; set; }




        /// <summary>
        /// Gets or sets additional notes about the customer.
        /// </summary>
        [Display(Name = "Notes")]
        public string? Notes { get; set; }

        /// <summary>
        /// Gets or sets the organization this customer belongs to.
        /// </summary>
        [Required]
        public int OrganizationId { get; set; }
        /// <summary>
        /// Non-nullable type but only loaded when included; OrganizationId is what is required.
        /// </summary>
        public Organization Organization { get; set; }

        /// <summary>
        /// Gets or sets who created the customer record.
        /// </summary>
        public string? CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets when the customer record was created.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets when the customer record was last modified.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Gets or sets who last modified the customer record.
        /// </summary>
        public string? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the row version for optimistic concurrency.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Timestamp]
        public byte[]? RowVersion { get; set; }

        /// <summary>
        /// Gets the collection of jobs for this customer.
        /// </summary>
        public ICollection<Job> Jobs { get; set; } = new List<Job>();

        /// <summary>
        /// Gets the collection of additional addresses for this customer.
        /// </summary>
        public ICollection<CustomerAddress> Addresses { get; set; } = new List<CustomerAddress>();


        /// <summary>
        /// Gets the collection of invoices for this customer.
        /// </summary>
        public ICollection<Invoice> Invoices { get; set; } = new List<Invoice>();

        /// <summary>
        /// Gets the collection of sales orders for this customer.
        /// </summary>
        public ICollection<SalesOrder> SalesOrders { get; set; } = new List<SalesOrder>();

        /// <summary>
        /// Gets the tags applied to this customer.
        /// </summary>
        public ICollection<CustomerTag> CustomerTags { get; set; } = new List<CustomerTag>();

        // Sync metadata
        public Guid SyncId { get; set; }
        /// <summary>
        /// Sync metadata as on the other syncable entities; SyncId identifies the customer across
        /// databases where Id differs.
        /// </summary>
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
