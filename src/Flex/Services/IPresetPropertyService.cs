using System.Text.Json;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for managing preset property definitions and data types
/// Determines correct data types for common properties like Length, Width, Height, Weight, etc.
/// </summary>
public interface IPresetPropertyService
{
    /// <summary>
    /// Gets the preset property data types dictionary
    /// Maps property names to their correct data types
    /// Used by validation and migration services
    /// </summary>
    /// <returns>Dictionary of property name to data type string</returns>
    Dictionary<string, string> GetPresetPropertyDataTypes();

    /// <summary>
    /// Get all preset property data types from database for a given administrator
    /// Returns a dictionary of preset name to data type string (e.g., "Length" -> "Decimal")
    /// </summary>
    Task<Dictionary<string, string>> GetPresetPropertyDataTypesAsync(int organizationId);

    /// <summary>
    /// Get all preset definitions (name, dataTypeId, unitGroupJson) from database for a given administrator
    /// Returns a dictionary of preset name to DTO containing dataTypeId and unitGroupJson
    /// </summary>
    Task<Dictionary<string, PresetMappingDto>> GetPresetMappingsAsync(int organizationId);

    /// <summary>
    /// Gets the data type for a property by name
    /// First checks database presets, then falls back to hardcoded fallback mapping, then defaults based on value
    /// </summary>
    /// <param name="propertyName">Name of the property/variable</param>
    /// <returns>Data type string (default "Text" if not found)</returns>
    string GetDataTypeForProperty(string propertyName);

    /// <summary>
    /// Checks if a property name is a preset
    /// </summary>
    /// <param name="propertyName">Name of the property/variable</param>
    /// <returns>True if property is a preset, false otherwise</returns>
    bool IsPresetProperty(string propertyName);

    /// <summary>
    /// Save new presets that don't already exist in the database
    /// Used to capture presets from the Properties table that might not be in PropertyPresets
    /// </summary>
    /// <param name="presets">List of JsonElement containing preset objects with name, dataTypeId, unitGroupJson</param>
    /// <param name="organizationId">Organization ID for the presets</param>
    /// <param name="createdBy">User who is creating these presets</param>
    /// <returns>Task that completes when presets are saved</returns>
    Task SaveNewPresetsAsync(List<JsonElement> presets, int organizationId, string createdBy);
}
