/*
 * Declares lookups of preset property data types and preset mappings, and saving of new presets
 * that arrive as raw JSON elements.
 */
using Flex.Models;
using System.Text.Json;

namespace Flex.Services
{
    public interface IPresetPropertyService
    {
        /// <summary>
        /// The synchronous variant takes no organization id.
        /// </summary>
        Dictionary<string, string> GetPresetPropertyDataTypes();
        Task<Dictionary<string, string>> GetPresetPropertyDataTypesAsync(int organizationId);
        Task<Dictionary<string, PresetMappingDto>> GetPresetMappingsAsync(int organizationId);
        string GetDataTypeForProperty(string propertyName);
        bool IsPresetProperty(string propertyName);
        Task SaveNewPresetsAsync(List<System.Text.Json.JsonElement> presets, int organizationId, string createdBy);
    }
}
