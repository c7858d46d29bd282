using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for intelligently matching CSV headers to Flex properties
    /// </summary>
    public interface IHeaderInterpretationService
    {
        /// <summary>
        /// Analyzes a CSV header and suggests the best matching Flex property or feature
        /// </summary>
        Task<HeaderMappingSuggestion> GetSuggestionAsync(string csvHeader, int? organizationId);

        /// <summary>
        /// Batch process multiple CSV headers for efficiency
        /// </summary>
        Task<Dictionary<string, HeaderMappingSuggestion>> GetSuggestionsAsync(IEnumerable<string> csvHeaders, int? organizationId);

        /// <summary>
        /// Get all saved synonyms for an organization
        /// </summary>
        Task<List<Models.HeaderSynonym>> GetSynonymsAsync(int? organizationId);

        /// <summary>
        /// Add a new synonym
        /// </summary>
        Task<Models.HeaderSynonym> AddSynonymAsync(string synonym, HeaderMappingType mappingType, string propertyName, string barcodeType, int organizationId);

        /// <summary>
        /// Update an existing synonym
        /// </summary>
        Task<bool> UpdateSynonymAsync(int id, string synonym, HeaderMappingType mappingType, string propertyName, string barcodeType);

        /// <summary>
        /// Delete a synonym
        /// </summary>
        Task<bool> DeleteSynonymAsync(int id);

        /// <summary>
        /// Initialize default synonyms if none exist
        /// </summary>
        Task SeedDefaultSynonymsAsync();
    }
}
