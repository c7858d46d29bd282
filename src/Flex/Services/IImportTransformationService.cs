#nullable enable

using Flex.Models;
using System.Collections.Generic;

namespace Flex.Services
{
    /// <summary>
    /// Applies a template's transformation rules to parsed CSV rows; columnMappings says which CSV
    /// column feeds which target.
    /// </summary>
    public interface IImportTransformationService
    {
        /// <summary>
        /// Applies transformations to import data based on template transformation rules
        /// </summary>
        Dictionary<string, Dictionary<string, string>> ApplyTransformations(
            ImportTemplate template,
            List<Dictionary<string, string>> csvData,
            Dictionary<string, string> columnMappings);
    }
}
