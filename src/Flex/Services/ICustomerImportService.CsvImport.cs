namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Models;

    /// <summary>
    /// Service for importing customers from CSV files via Excel/Google Sheets exports.
    /// Handles CSV parsing, header mapping, data normalization, duplicate detection, and batch import.
    /// </summary>
    public interface ICustomerImportService
    {
        /// <summary>
        /// Parses CSV content into headers and data rows.
        /// </summary>
        (List<string> Headers, List<Dictionary<string, string>> Rows) ParseCsv(string csvContent);

        /// <summary>
        /// Auto-maps CSV headers to known customer field codes using the customer-specific alias table.
        /// </summary>
        Dictionary<string, string> GetAutoMappingSuggestions(List<string> headers);

        /// <summary>
        /// Gets all available customer fields for the mapping UI.
        /// </summary>
        List<CustomerImportField> GetAvailableFields();

        /// <summary>
        /// Assembles four CSV name parts into a single display name.
        /// </summary>
        string AssembleName(string firstName, string middleName, string lastName, string suffix);

        /// <summary>
        /// Heuristically parses a full address string into structured components.
        /// </summary>
        ParsedAddress ParseFullAddress(string fullAddress);

        /// <summary>
        /// Normalizes state names/abbreviations to standard 2-letter format.
        /// </summary>
        string NormalizeState(string state);

        /// <summary>
        /// Parses a customer type string to the enum value.
        /// </summary>
        CustomerType? ParseCustomerType(string value);

        /// <summary>
        /// Parses a price tier string to the enum value.
        /// </summary>
        PriceTier? ParsePriceTier(string value);

        /// <summary>
        /// Parses a payment terms string to the enum value.
        /// </summary>
        PaymentTerms? ParsePaymentTerms(string value);

        /// <summary>
        /// Builds a fully normalized <see cref="CustomerImportRow"/> from a CSV row and column mapping.
        /// </summary>
        CustomerImportRow BuildRow(
            int rowIndex,
            Dictionary<string, string> csvRow,
            Dictionary<string, string> columnMapping);

        /// <summary>
        /// Detects duplicate customers by email then by name exact match.
        /// </summary>
        Task<List<CustomerDuplicateMatch>> DetectDuplicatesAsync(List<CustomerImportRow> rows, int organizationId);

        /// <summary>
        /// Processes the import: creates new customers and handles duplicates.
        /// </summary>
        Task<CustomerImportResult> ProcessImportAsync(
            List<CustomerImportRow> rows,
            Dictionary<int, string> duplicateResolutions,
            int organizationId,
            string createdBy);
    }
}
