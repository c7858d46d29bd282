using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// One parsed row of a customer import file, as the duplicate check and the import take it.
    /// Values are trimmed and normalized by <see cref="ICustomerImportService.BuildRow"/>; a null
    /// field was not mapped or was blank.
    /// </summary>
    public class CustomerImportRow
    {
        /// <summary>Zero-based position among the file's data rows; duplicate decisions are keyed on it.</summary>
        public int RowIndex { get; set; }
        public string? Name { get; set; }
        public string? CompanyName { get; set; }
        public string? PrimaryContact { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? MobilePhone { get; set; }
        public string? Address { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? PostalCode { get; set; }
        public string? Country { get; set; }
        public CustomerType? CustomerType { get; set; }
        public PriceTier? PriceTier { get; set; }
        public PaymentTerms? PaymentTerms { get; set; }
        public string? TaxId { get; set; }
        public bool? IsTaxExempt { get; set; }
        public decimal? CreditLimit { get; set; }
        public string? Notes { get; set; }
        /// <summary>Values the row carried that could not be read (an unknown customer type, a bad number).</summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>True when any street/city/state/ZIP value is present.</summary>
        public bool HasAddress =>
            !string.IsNullOrWhiteSpace(Address) || !string.IsNullOrWhiteSpace(City)
            || !string.IsNullOrWhiteSpace(State) || !string.IsNullOrWhiteSpace(PostalCode);
    }

    /// <summary>A target field of the column-mapping step: its code, label and what it takes.</summary>
    public class CustomerImportField
    {
        public string Code { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>The parts of a one-line address ("street, city, state zip").</summary>
    public class ParsedAddress
    {
        public string? Address { get; set; }
        public string? Address2 { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? PostalCode { get; set; }
    }

    /// <summary>What an import did: counts per outcome and one message per failed row.</summary>
    public class CustomerImportResult
    {
        public int TotalRows { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
