using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for interpreting CSV column headers and suggesting mappings
    /// based on learned synonyms.
    /// </summary>
    public interface IHeaderInterpretationService
    {
        /// <summary>
        /// Gets a mapping suggestion for a single CSV header.
        /// </summary>
        Task<HeaderMappingSuggestion> GetSuggestionAsync(string csvHeader, int? organizationId);

        /// <summary>
        /// Gets mapping suggestions for multiple CSV headers at once.
        /// </summary>
        Task<Dictionary<string, HeaderMappingSuggestion>> GetSuggestionsAsync(
            IEnumerable<string> csvHeaders,
            int? organizationId);

        /// <summary>
        /// Gets all synonyms available for an organization (global + organization-specific).
        /// </summary>
        Task<List<HeaderSynonym>> GetSynonymsAsync(int? organizationId);

        /// <summary>
        /// Adds a new synonym (typically called when user confirms a mapping).
        /// </summary>
        Task<HeaderSynonym> AddSynonymAsync(
            string synonym,
            HeaderMappingType mappingType,
            string propertyName,
            string? barcodeType,
            int organizationId);

        /// <summary>
        /// Updates an existing synonym.
        /// </summary>
        Task<bool> UpdateSynonymAsync(
            int id,
            string synonym,
            HeaderMappingType mappingType,
            string propertyName,
            string? barcodeType);

        /// <summary>
        /// Deletes a synonym.
        /// </summary>
        Task<bool> DeleteSynonymAsync(int id);

        /// <summary>
        /// Seeds default synonyms if the database is empty.
        /// </summary>
        Task SeedDefaultSynonymsAsync();
    }
}
