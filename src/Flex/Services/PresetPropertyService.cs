/*
 * Resolves property names to data-type labels and maps CSV column names to preset properties for
 * an organization. A fixed built-in table covers common fields; the async readers combine it with,
 * or replace it by, the organization's active PresetProperties rows, while the synchronous lookups
 * consult only the built-in table. SaveNewPresetsAsync upserts presets from JSON elements,
 * matching existing rows by CSV column name regardless of case, and writes the whole batch in a
 * single save.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;

namespace Flex.Services;

public class PresetPropertyService : IPresetPropertyService
{
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Keys compare case-insensitively, so "unit price" and "Unit Price" resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _presetPropertyDataTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Text properties
        { "Name", "Text" },
        { "Description", "Text" },
        { "Manufacturer", "Text" },
        { "Model", "Text" },
        { "Notes", "Text" },
        
        // Number properties
        { "Unit Price", "Number" },
        { "Cost", "Number" },
        { "Weight", "Number" },
        { "Length", "Number" },
        { "Width", "Number" },
        { "Height", "Number" },
        { "Minimum Stock", "Number" },
        { "Maximum Stock", "Number" },
        { "Reorder Point", "Number" },
        { "Lead Time", "Number" }
    };

    public PresetPropertyService(ApplicationDbContext context)
    {
        _context = context;
    }

    public Dictionary<string, string> GetPresetPropertyDataTypes()
    {
        // Return a copy of the dictionary to prevent external modification
        return new Dictionary<string, string>(_presetPropertyDataTypes, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Active rows for the organization overwrite built-in entries whose names match in any casing,
    /// while rows that are inactive or belong to other organizations are ignored.
    /// </summary>
    public async Task<Dictionary<string, string>> GetPresetPropertyDataTypesAsync(int organizationId)
    {
        // Start with default preset properties
        var combined = new Dictionary<string, string>(_presetPropertyDataTypes, StringComparer.OrdinalIgnoreCase);
        
        // Add/override with custom presets from database
        var customPresets = await _context.PresetProperties
            .Where(p => p.OrganizationId == organizationId && p.IsActive)
            .ToListAsync();
        
        foreach (var preset in customPresets)
        {
            // Example: a row "cost" with "Text" changes the existing "Cost" entry's value from
            // Number to Text, keeping the key "Cost".
            combined[preset.PropertyName] = preset.DataType;
        }
        
        return combined;
    }

    public async Task<Dictionary<string, PresetMappingDto>> GetPresetMappingsAsync(int organizationId)
    {
        // Only database rows appear here, keyed by CSV column name; the built-in table contributes
        // nothing.
        var mappings = new Dictionary<string, PresetMappingDto>(StringComparer.OrdinalIgnoreCase);
        
        // Get custom presets from database
        var customPresets = await _context.PresetProperties
            .Where(p => p.OrganizationId == organizationId && p.IsActive)
            .ToListAsync();
        
        foreach (var preset in customPresets)
        {
            // Because keys are case-insensitive, two active rows whose column names differ only in
            // case leave the later one read.
            mappings[preset.CsvColumnName] = new PresetMappingDto
            {
                PropertyName = preset.PropertyName,
                DataType = preset.DataType
            };
        }
        
        return mappings;
    }

    /// <summary>
    /// Only the built-in table is consulted, so a custom organization property gets "Text" unless
    /// its name matches a built-in one.
    /// </summary>
    public string GetDataTypeForProperty(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return "Text"; // Default

        return _presetPropertyDataTypes.TryGetValue(propertyName, out var dataType)
            ? dataType
            : "Text"; // Default to Text for unknown properties
    }

    /// <summary>
    /// Same built-in-only scope: custom database presets are not counted.
    /// </summary>
    public bool IsPresetProperty(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return false;

        return _presetPropertyDataTypes.ContainsKey(propertyName);
    }

    /// <summary>
    /// Saves or updates preset properties to the database from the PresetMappings JSON array.
    /// </summary>
    public async Task SaveNewPresetsAsync(List<System.Text.Json.JsonElement> presets, int organizationId, string createdBy)
    {
        // A null or empty list returns before any database access.
        if (presets == null || !presets.Any())
            return;

        var presetsToAdd = new List<PresetProperty>();
        var anyUpdated = false;

        foreach (var presetJson in presets)
        {
            // Elements lacking any of the three camelCase properties are skipped without error.
            if (!presetJson.TryGetProperty("csvColumnName", out var csvColumnNameProp) ||
                !presetJson.TryGetProperty("propertyName", out var propertyNameProp) ||
                !presetJson.TryGetProperty("dataType", out var dataTypeProp))
                continue;

            // A JSON null yields null, which the blank check below skips; a value that is not a
            // string makes GetString throw.
            var csvColumnName = csvColumnNameProp.GetString();
            var propertyName = propertyNameProp.GetString();
            var dataType = dataTypeProp.GetString();

            if (string.IsNullOrWhiteSpace(csvColumnName) || 
                string.IsNullOrWhiteSpace(propertyName) || 
                string.IsNullOrWhiteSpace(dataType))
                continue;

            // Check if preset already exists for this organization (by CSV column name)
            var existingPreset = await _context.PresetProperties
                .FirstOrDefaultAsync(p => 
                    p.OrganizationId == organizationId && 
                    p.CsvColumnName.ToLower() == csvColumnName.ToLower());

            // The lookup compares lowered column names and does not filter on IsActive, so an
            // inactive row with that column is updated rather than added; one query runs per
            // element.
            if (existingPreset == null)
            {
                // New rows start active and are held in presetsToAdd until the single save below.
                presetsToAdd.Add(new PresetProperty
                {
                    CsvColumnName = csvColumnName,
                    PropertyName = propertyName,
                    DataType = dataType,
                    OrganizationId = organizationId,
                    CreatedBy = createdBy,
                    IsActive = true
                });
            }
            else
            {
                // Update existing preset
                existingPreset.PropertyName = propertyName;
                existingPreset.DataType = dataType;
                existingPreset.UpdatedBy = createdBy;
                // The existing row was loaded with tracking, so changing its properties is enough
                // for SaveChangesAsync to write them; the flag records that a save is needed.
                anyUpdated = true;
            }
        }

        // The save is skipped when nothing was added or updated.
        if (presetsToAdd.Any() || anyUpdated)
        {
            _context.PresetProperties.AddRange(presetsToAdd);
            await _context.SaveChangesAsync();
        }
    }
}
