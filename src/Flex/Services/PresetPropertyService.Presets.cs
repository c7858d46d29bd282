/*
 * Maps property names to data types ("Text" or "Number") and CSV column names to property
 * definitions. It combines a fixed built-in table with per-organization preset rows. The built-in
 * table is case-insensitive and is never modified; read methods hand out copies or new
 * dictionaries, and the organization-aware methods use only active rows. SaveNewPresetsAsync is
 * the write side: it turns client-supplied JSON objects into new or updated preset rows, keyed by
 * CSV column name.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using System.Text.Json;

namespace Flex.Services
{
    public class PresetPropertyService : IPresetPropertyService
    {
        private readonly ApplicationDbContext _context;

        // Global preset properties (hardcoded) and their data types
        private readonly Dictionary<string, string> _presetPropertyDataTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Name", "Text" },
            { "Description", "Text" },
            { "Manufacturer", "Text" },
            { "Model", "Text" },
            { "Notes", "Text" },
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

        /// <summary>
        /// Returns a copy with the same case-insensitive comparer, so callers can change it without
        /// touching the built-in table.
        /// </summary>
        public Dictionary<string, string> GetPresetPropertyDataTypes()
        {
            return new Dictionary<string, string>(_presetPropertyDataTypes, StringComparer.OrdinalIgnoreCase);
        }

        public async Task<Dictionary<string, string>> GetPresetPropertyDataTypesAsync(int organizationId)
        {
            // Organization presets are layered over the built-ins. A row named "cost" with data
            // type "Text" replaces the built-in "Cost" → "Number" entry, because keys compare
            // case-insensitively.
            var combined = new Dictionary<string, string>(_presetPropertyDataTypes, StringComparer.OrdinalIgnoreCase);

            var orgPresets = await _context.PresetProperties
                .Where(p => p.OrganizationId == organizationId && p.IsActive)
                .ToListAsync();

            // When several active rows share a property name, the last one returned wins.
            foreach (var preset in orgPresets)
            {
                combined[preset.PropertyName] = preset.DataType;
            }

            return combined;
        }

        public async Task<Dictionary<string, PresetMappingDto>> GetPresetMappingsAsync(int organizationId)
        {
            // Keyed by CSV column name, case-insensitively, so a lookup for "SKU" also finds a
            // preset saved as "sku". The value carries the property name and data type that the
            // column maps to.
            var mappings = new Dictionary<string, PresetMappingDto>(StringComparer.OrdinalIgnoreCase);

            var orgPresets = await _context.PresetProperties
                .Where(p => p.OrganizationId == organizationId && p.IsActive)
                .ToListAsync();

            foreach (var preset in orgPresets)
            {
                mappings[preset.CsvColumnName] = new PresetMappingDto
                {
                    PropertyName = preset.PropertyName,
                    DataType = preset.DataType
                };
            }

            return mappings;
        }

        /// <summary>
        /// Looks only at the built-in table, not at organization presets. Blank and unknown names
        /// both fall back to "Text", while "unit price" gives "Number".
        /// </summary>
        public string GetDataTypeForProperty(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return "Text";

            return _presetPropertyDataTypes.TryGetValue(propertyName, out var dataType)
                ? dataType
                : "Text";
        }

        /// <summary>
        /// Also checks the built-in table only, so a name known only from an organization's preset
        /// rows returns false.
        /// </summary>
        public bool IsPresetProperty(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return false;

            return _presetPropertyDataTypes.ContainsKey(propertyName);
        }

        /// <summary>
        /// Does nothing for a null or empty list. Each element must carry csvColumnName,
        /// propertyName and dataType; elements missing one, or with a blank value, are skipped.
        /// </summary>
        public async Task SaveNewPresetsAsync(List<JsonElement> presets, int organizationId, string createdBy)
        {
            if (presets == null || !presets.Any())
                return;

            var presetsToAdd = new List<PresetProperty>();
            var updatedExisting = false;

            foreach (var presetJson in presets)
            {
                if (presetJson.TryGetProperty("csvColumnName", out var csvColProp) &&
                    presetJson.TryGetProperty("propertyName", out var propNameProp) &&
                    presetJson.TryGetProperty("dataType", out var dataTypeProp))
                {
                    // GetString returns null for a JSON null, which the blank check below then
                    // skips. A non-string value, such as a number, makes it throw.
                    var csvColumnName = csvColProp.GetString();
                    var propertyName = propNameProp.GetString();
                    var dataType = dataTypeProp.GetString();

                    if (string.IsNullOrWhiteSpace(csvColumnName) || string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(dataType))
                        continue;

                    // Check if preset already exists for this organization
                    var existing = await _context.PresetProperties
                        .FirstOrDefaultAsync(p => p.OrganizationId == organizationId && 
                                                  p.CsvColumnName.ToLower() == csvColumnName.ToLower());

                    // The lookup matches column names case-insensitively and ignores IsActive. An
                    // inactive row with the same column name is therefore updated in place rather
                    // than duplicated, and it stays inactive.
                    if (existing == null)
                    {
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
                        // Update existing mapping
                        existing.PropertyName = propertyName;
                        existing.DataType = dataType;
                        // UpdatedBy records the caller, while the row's CreatedBy is left as it
                        // was.
                        existing.UpdatedBy = createdBy;
                        updatedExisting = true;
                    }
                }
            }

            // New rows are added as one batch.
            if (presetsToAdd.Any())
            {
                _context.PresetProperties.AddRange(presetsToAdd);
            }

            // Everything is written with one save, which runs only when at least one row was added
            // or changed.
            if (presetsToAdd.Any() || updatedExisting)
            {
                await _context.SaveChangesAsync();
            }
        }
    }
}
