using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service interface for importing customers from CSV files with support for
    /// QuickBooks format, intelligent column mapping, and duplicate detection.
    /// </summary>
    public interface ICustomerImportService
    {
        /// <summary>
        /// Parse CSV content and extract headers and rows.
        /// </summary>
        (List<string> headers, List<Dictionary<string, string>> rows) ParseCsv(string csvContent);

        /// <summary>
        /// Get auto-mapping suggestions for CSV headers.
        /// </summary>
        Dictionary<string, string> GetAutoMappingSuggestions(List<string> headers);

        /// <summary>
        /// Get all available import fields with descriptions.
        /// </summary>
        List<CustomerImportField> GetAvailableFields();

        /// <summary>
        /// Assemble a full name from name components.
        /// Order: first + middle + last + suffix
        /// </summary>
        string AssembleName(string? firstName, string? middleName, string? lastName, string? suffix);

        /// <summary>
        /// Parse a full address into components.
        /// Format: "street, city, state zip"
        /// </summary>
        ParsedAddress ParseFullAddress(string? fullAddress);

        /// <summary>
        /// Normalize state to 2-letter uppercase abbreviation.
        /// </summary>
        string? NormalizeState(string? state);

        /// <summary>
        /// Parse customer type string to enum.
        /// </summary>
        CustomerType? ParseCustomerType(string? value);

        /// <summary>
        /// Parse price tier string to enum.
        /// </summary>
        PriceTier? ParsePriceTier(string? value);

        /// <summary>
        /// Parse payment terms string to enum.
        /// </summary>
        PaymentTerms? ParsePaymentTerms(string? value);

        /// <summary>
        /// Parse a single CSV row into a CustomerImportRow with all fields mapped.
        /// </summary>
        CustomerImportRow BuildRow(int rowIndex, Dictionary<string, string> csvRow, Dictionary<string, string> columnMapping);

        /// <summary>
        /// Detect duplicates for all customer rows.
        /// </summary>
        Task<List<CustomerDuplicateMatch>> DetectDuplicatesAsync(List<CustomerImportRow> rows, int organizationId);

        /// <summary>
        /// Process the import with duplicate resolutions.
        /// </summary>
        Task<CustomerImportResult> ProcessImportAsync(List<CustomerImportRow> rows, Dictionary<int, string> duplicateResolutions, int organizationId, string? createdBy);
    }
}
