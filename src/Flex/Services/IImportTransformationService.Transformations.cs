/*
 * Declares one synchronous call that maps a template, parsed CSV rows and column mappings to
 * nested string dictionaries.
 */
using Flex.Models;

namespace Flex.Services
{
    public interface IImportTransformationService
    {
        Dictionary<string, Dictionary<string, string>> ApplyTransformations(
            ImportTemplate template,
            List<Dictionary<string, string>> csvData,
            Dictionary<string, string> columnMappings);
    }
}
