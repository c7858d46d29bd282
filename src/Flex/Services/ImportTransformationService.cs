using System.Text.Json;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Applies the corrections an import template saved from an earlier import's preview: global value replacements per
    /// property, per-item overrides and item renames.
    /// </summary>
    public class ImportTransformationService : IImportTransformationService
    {
        /// <summary>
        /// Returns the rows (still keyed by CSV column) keyed by each row's original Name value; a row without a name is
        /// keyed by its position. columnMappings maps CSV column → property name.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ApplyTransformations(
            ImportTemplate template,
            List<Dictionary<string, string>> csvData,
            Dictionary<string, string> columnMappings)
        {
            var global = Read<Dictionary<string, Dictionary<string, string>>>(template.GlobalTransformationsJson);
            var overrides = Read<Dictionary<string, Dictionary<string, string>>>(template.ItemOverridesJson);
            var names = Read<Dictionary<string, string>>(template.NameTransformationsJson);
            var nameColumn = columnMappings.FirstOrDefault(m => m.Value.Equals("Name", StringComparison.OrdinalIgnoreCase)).Key;

            var result = new Dictionary<string, Dictionary<string, string>>();
            for (var i = 0; i < csvData.Count; i++)
            {
                var row = new Dictionary<string, string>(csvData[i]);
                var originalName = nameColumn != null && row.TryGetValue(nameColumn, out var n) ? n : "";

                foreach (var (column, property) in columnMappings)
                {
                    if (row.TryGetValue(column, out var value) && global.TryGetValue(property, out var replacements)
                        && replacements.TryGetValue(value, out var replaced))
                        row[column] = replaced;
                }

                if (overrides.TryGetValue(originalName, out var itemOverrides))
                {
                    foreach (var (property, value) in itemOverrides)
                    {
                        var column = columnMappings.FirstOrDefault(m => m.Value.Equals(property, StringComparison.OrdinalIgnoreCase)).Key;
                        if (column != null) row[column] = value;
                    }
                }

                if (nameColumn != null && names.TryGetValue(originalName, out var newName))
                    row[nameColumn] = newName;

                result[string.IsNullOrEmpty(originalName) ? $"#{i}" : originalName] = row;
            }
            return result;
        }

        private static T Read<T>(string? json) where T : new() =>
            string.IsNullOrWhiteSpace(json) ? new T() : JsonSerializer.Deserialize<T>(json) ?? new T();
    }
}
