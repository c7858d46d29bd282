/*
 * Carries one header mapping suggestion: its type, target property or barcode type, a confidence
 * score and the matched synonym.
 */
using Flex.Models;

namespace Flex.Services
{
    public class HeaderMappingSuggestion
    {
        public HeaderMappingType MappingType { get; set; }
        public string? PropertyName { get; set; }
        public string? BarcodeType { get; set; }
        public int Confidence { get; set; }
        public string MatchedSynonym { get; set; } = string.Empty;
    }
}
