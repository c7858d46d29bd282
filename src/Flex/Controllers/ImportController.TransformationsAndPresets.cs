/*
 * Supports the CSV import flow for the signed-in user's organization: it records value edits,
 * rewrites matching cells in a stored CSV, normalizes raw cell strings, shows import results, and
 * manages preset property mappings and import templates. TrackTransformation and UpdatePreview
 * keep per-job state in TempData as JSON, under keys built from the import job id, and call
 * TempData.Keep so that state survives later requests. UpdatePreview takes its column mappings
 * from the preview entry, changes cells in the job's stored CSV and saves the result to the
 * database. The private helpers turn raw strings into trimmed, unit-converted, date, number or
 * boolean text. Every database query here filters by the user's OrganizationId.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.AspNetCore.Http;


namespace Flex.Controllers
{
    public partial class ImportController : Controller
    {
        /// <summary>
        /// Each call reads the job's accumulated ImportTransformations from TempData (or starts
        /// empty), applies one edit, and writes it back. For example, type "global" with
        /// PropertyName "Color", OldValue "Blk" and NewValue "Black" sets
        /// GlobalTransformations["Color"]["Blk"] = "Black". A TransformationType other than
        /// "global", "item" or "name" changes nothing, but the entry is still re-saved and success
        /// is returned.
        /// </summary>
        [HttpPost]
        public IActionResult TrackTransformation([FromBody] TrackTransformationRequest request)
        {
            try
            {
                // Keying by job id keeps edits for different imports in one session apart.
                var transformationsKey = $"Transformations_{request.ImportJobId}";
                var currentJson = TempData[transformationsKey] as string;
                var transformations = string.IsNullOrEmpty(currentJson) 
                    ? new ImportTransformations()
                    : JsonSerializer.Deserialize<ImportTransformations>(currentJson)!;

                if (request.TransformationType == "global")
                {
                    if (!transformations.GlobalTransformations.ContainsKey(request.PropertyName))
                        transformations.GlobalTransformations[request.PropertyName] = new Dictionary<string, string>();
                    // A later edit for the same property and old value replaces the earlier one.
                    transformations.GlobalTransformations[request.PropertyName][request.OldValue] = request.NewValue;
                }
                else if (request.TransformationType == "item")
                {
                    if (!transformations.ItemOverrides.ContainsKey(request.OriginalItemName))
                        transformations.ItemOverrides[request.OriginalItemName] = new Dictionary<string, string>();
                    // Overrides are keyed by original item name, then by property name; the last
                    // write for a pair wins.
                    transformations.ItemOverrides[request.OriginalItemName][request.PropertyName] = request.NewValue;
                }
                else if (request.TransformationType == "name")
                {
                    // Name changes are a flat old-to-new map, so repeating an old name overwrites
                    // its target.
                    transformations.NameTransformations[request.OldValue] = request.NewValue;
                }

                TempData[transformationsKey] = JsonSerializer.Serialize(transformations);
                // The entry was read above, which marks it for removal; Keep retains it for the
                // next request in the edit sequence.
                TempData.Keep(transformationsKey);

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error tracking transformation");
                // Failures such as malformed stored JSON come back as a JSON failure with HTTP
                // success, so the client must check the success flag.
                return Json(new { success = false, error = "Failed to track transformation" });
            }
        }

        /// <summary>
        /// Replaces every data cell in the mapped column of the job's CSV that exactly equals
        /// OldValue, saves the CSV to the import job and returns how many rows changed. The job is
        /// looked up by the ImportJobId stored inside the preview JSON; the request's ImportJobId
        /// only selects the TempData key.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdatePreview([FromBody] UpdatePreviewRequest request)
        {
            try
            {
                // Get preview data from TempData
                var previewKey = $"ImportPreview_{request.ImportJobId}";
                var previewData = TempData[previewKey] as string;
                
                if (string.IsNullOrEmpty(previewData))
                {
                    // A missing entry means the preview was never stored or has already been
                    // consumed, so the user must rebuild it from column mapping.
                    return Json(new { success = false, error = "Preview session expired. Please go back to column mapping." });
                }
                
                // Keep the TempData for future requests
                TempData.Keep(previewKey);
                
                var preview = JsonSerializer.Deserialize<JsonElement>(previewData);
                // GetProperty throws if the stored preview lacks this property; the catch below
                // turns that into a generic failure.
                var importJobId = preview.GetProperty("ImportJobId").GetInt32();
                // Mappings are keyed by CSV column name, and each value names the target property.
                var mappings = JsonSerializer.Deserialize<Dictionary<string, MappingInfo>>(preview.GetProperty("Mappings").GetRawText())!;

                // Load full CSV content
                var user = await _userManager.GetUserAsync(User);
                var importJob = await _context.ImportJobs
                    .FirstOrDefaultAsync(i => i.Id == importJobId && i.OrganizationId == user!.OrganizationId);
                
                if (importJob == null)
                {
                    return Json(new { success = false, error = "Import job not found." });
                }
                
                var csvContent = importJob.CsvContent;
                // Row 0 is the header; blank lines are dropped, so they are absent from the CSV
                // saved below.
                var allRows = csvContent.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
                var headers = GetCsvHeaders(csvContent);
                
                // Find the source column for this property
                string? sourceColumn = null;
                // If several columns map to the same property, the first one found in dictionary
                // order is used.
                foreach (var mapping in mappings)
                {
                    if (mapping.Value.PropertyName == request.PropertyName)
                    {
                        sourceColumn = mapping.Key;
                        break;
                    }
                }
                
                if (sourceColumn == null)
                {
                    return Json(new { success = false, error = "Property not found in mappings." });
                }
                
                // Find the column index
                var columnIndex = headers.IndexOf(sourceColumn);
                // The mapping can name a column the stored CSV headers lack, for example after the
                // CSV was replaced.
                if (columnIndex == -1)
                {
                    return Json(new { success = false, error = "Column not found in CSV." });
                }
                
                // Update all matching values in the CSV (skip header row)
                int updatedCount = 0;
                for (int i = 1; i < allRows.Count; i++) // Start from 1 to skip header row
                {
                    var row = ParseCsvLine(allRows[i]);
                    // The match is on the whole parsed cell and is exact; rows with fewer fields
                    // than columnIndex + 1 are skipped.
                    if (columnIndex < row.Count && row[columnIndex] == request.OldValue)
                    {
                        row[columnIndex] = request.NewValue;
                        // Only matched rows are re-serialized; a field with a comma or quote is
                        // wrapped in quotes with inner quotes doubled, so 5" Pipe becomes "5""
                        // Pipe". Unmatched rows keep their original text.
                        allRows[i] = string.Join(",", row.Select(v => 
                            v.Contains(",") || v.Contains("\"") 
                                ? $"\"{v.Replace("\"", "\"\"")}\"" 
                                : v));
                        updatedCount++;
                    }
                }
                
                // Save updated preview back to TempData
                var updatedCsvContent = string.Join('\n', allRows);
                // The rewritten preview holds only ImportJobId and Mappings, so any other
                // properties of the earlier preview JSON are not carried forward.
                var updatedPreview = new
                {
                    ImportJobId = request.ImportJobId,
                    Mappings = mappings
                };
                TempData[previewKey] = JsonSerializer.Serialize(updatedPreview);
                
                // Also update the CSV in the database
                importJob.CsvContent = updatedCsvContent;
                // The edit is persisted to the job, so it outlives the TempData preview; with zero
                // matches the content is unchanged.
                await _context.SaveChangesAsync();
                
                return Json(new { success = true, updatedCount = updatedCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating preview");
                return Json(new { success = false, error = "An error occurred while updating the preview." });
            }
        }

        /// <summary>
        /// With an empty delimiter the value comes back as one untrimmed item. Otherwise empty
        /// segments are kept and each one is trimmed, so "a; b;;c" split on ";" gives "a", "b", "",
        /// "c".
        /// </summary>
        private List<string> SplitByDelimiter(string value, string delimiter)
        {
            if (string.IsNullOrEmpty(delimiter))
                return new List<string> { value };

            var parts = value.Split(delimiter, StringSplitOptions.None);
            return parts.Select(s => s.Trim()).ToList();
        }

        /// <summary>
        /// Only segments of type "dimension" with DimensionSettings are transformed; other segments
        /// come back trimmed, and blank input comes back empty. Trace with divide by 12 and suffix
        /// "ft": "24 inches" loses "inches" to give "24", then 24 / 12 = 2, so the result is "2ft".
        /// </summary>
        private string ApplySplitProcessing(string rawValue, SplitSegmentConfig segment)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return string.Empty;

            var trimmedValue = rawValue.Trim();

            // Return unchanged based on type (or for Other)
            if (segment.Type != "dimension" || segment.DimensionSettings == null)
                return trimmedValue;

            var config = segment.DimensionSettings;
            var result = trimmedValue;

            // Configurable Unit Removal (Order matters: remove longest words first)
            var unitsToRemove = new[] { "feet", "foot", "inches", "inch", "ft", "in", "cm", "mm", "'", "\"" };
            // Longest units are removed first so that "inches" is not cut by "in" into "ches".
            // Order among units of equal length does not change the outcome.
            foreach (var unit in unitsToRemove.OrderByDescending(u => u.Length))
            {
                // Units are removed wherever they appear in the text, not only at the end, and
                // case is ignored.
                result = result.Replace(unit, "", StringComparison.OrdinalIgnoreCase);
            }
            result = result.Trim();

            // Conversion Logic
            if (decimal.TryParse(result, out var numericValue))
            {
                // A zero conversion value skips conversion and so avoids division by zero. An
                // operation other than divide or multiply leaves the number as it is but still
                // reformats it.
                if (!string.IsNullOrWhiteSpace(config.ConversionOperation) && 
                    config.ConversionValue.HasValue && 
                    config.ConversionValue.Value != 0)
                {
                    if (config.ConversionOperation.Equals("divide", StringComparison.OrdinalIgnoreCase)) 
                        numericValue /= config.ConversionValue.Value;
                    else if (config.ConversionOperation.Equals("multiply", StringComparison.OrdinalIgnoreCase)) 
                        numericValue *= config.ConversionValue.Value;

                    result = numericValue.ToString("G"); 
                }
            }

            // Configurable Unit Suffix
            if (!string.IsNullOrWhiteSpace(config.UnitSuffix))
            {
                result += config.UnitSuffix;
            }

            return result;
        }

        /// <summary>
        /// Returns normalized text for the given type; an empty string means the input was blank or
        /// invalid. An unrecognized dataType returns the original value untrimmed.
        /// </summary>
        private string ConvertValue(string value, string dataType)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var cleanValue = value.Trim();

            switch (dataType)
            {
                case "Date":
                    // The date is reduced to yyyy-MM-dd and any time part is dropped.
                    if (DateTime.TryParse(cleanValue, out var d))
                        return d.ToString("yyyy-MM-dd");
                    _logger.LogInformation("Invalid date value '{Value}' - converting to empty", value);
                    return ""; 

                case "Number":
                    // Example: "$(1,234.50)" is cleaned to "-1234.50" and parsed, so it comes back
                    // as "-1234.5".
                    var cleanedNumber = CleanNumericValue(cleanValue);
                    if (double.TryParse(cleanedNumber, out _))
                        return double.Parse(cleanedNumber).ToString();
                    _logger.LogInformation("Invalid number value '{Value}' (cleaned: '{CleanedValue}') - converting to empty", value, cleanedNumber);
                    return ""; 

                case "Bool":
                    var upper = cleanValue.ToUpperInvariant();
                    // Every boolean conversion is logged with lengths, which makes hidden
                    // characters visible in logs.
                    _logger.LogInformation("Converting Boolean value: '{OriginalValue}' (length: {OriginalLength}) -> normalized: '{NormalizedValue}' (length: {NormalizedLength})", 
                        value, value.Length, upper, upper.Length);
                    // Tokens are compared after trimming and upper-casing, so "yes", " Y " and
                    // "true" all map to True.
                    if (upper == "YES" || upper == "TRUE" || upper == "1" || upper == "Y") 
                    {
                        _logger.LogInformation("Boolean '{Value}' converted to True", value);
                        return "True";
                    }
                    if (upper == "NO" || upper == "FALSE" || upper == "0" || upper == "N") 
                    {
                        _logger.LogInformation("Boolean '{Value}' converted to False", value);
                        return "False";
                    }
                    _logger.LogInformation("Invalid Boolean value '{Value}' - converting to empty", value);
                    return ""; 

                default:
                    return value;
            }
        }

        /// <summary>
        /// Any unrecognized name, including null, falls back to Text.
        /// </summary>
        private PropertyDataType GetPropertyDataType(string dataType)
        {
            return dataType switch
            {
                "Number" => PropertyDataType.Number,
                "Date" => PropertyDataType.Date,
                "Bool" => PropertyDataType.Boolean,
                _ => PropertyDataType.Text
            };
        }

        /// <summary>
        /// Keeps only digits and dots, so currency signs, thousands separators, letters and minus
        /// signs are dropped. The sign is then decided from the original text: any "(" anywhere or
        /// a leading "-" makes the result negative. Blank input is returned as is.
        /// </summary>
        private string CleanNumericValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // Check if the original value indicates negation (parentheses or leading dash)
            bool isNegative = value.Contains('(') || value.TrimStart().StartsWith('-');
            
            // Extract only digits and decimal point
            string cleaned = new string(value.Where(c => char.IsDigit(c) || c == '.').ToArray());
            
            // Handle multiple decimal points - keep only the first one
            var parts = cleaned.Split('.');
            // Only the first dot stays a decimal point and later dots are removed, so "1.2.3"
            // becomes "1.23".
            if (parts.Length > 2)
            {
                cleaned = parts[0] + "." + string.Join("", parts.Skip(1));
            }
            
            // Apply negative sign if needed
            if (isNegative && !string.IsNullOrEmpty(cleaned) && !cleaned.StartsWith('-'))
            {
                cleaned = "-" + cleaned;
            }
            
            return cleaned;
        }

        /// <summary>
        /// Results are shown only for completed or partially completed jobs. The templates listed
        /// are the organization's ItemTemplates created between the job's StartedAt and
        /// CompletedAt, newest first, capped at SuccessfulRows.
        /// </summary>
        public async Task<IActionResult> Results(int? id)
        {
            if (id == null)
                return NotFound();

            var user = await _userManager.GetUserAsync(User);
            var importJob = await _context.ImportJobs
                .Include(i => i.Vendor)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user!.OrganizationId);

            if (importJob == null)
                return NotFound();

            // Any other status sends the user to the import list with an error message in
            // TempData.
            if (importJob.Status != ImportStatus.Completed && importJob.Status != ImportStatus.PartiallyCompleted)
            {
                TempData["ErrorMessage"] = "Results are only available for completed imports.";
                return RedirectToAction(nameof(Index));
            }

            // Load the created templates created during this import
            var createdTemplates = await _context.ItemTemplates
                .Where(t => t.OrganizationId == user!.OrganizationId 
                        && t.CreatedAt >= importJob.StartedAt 
                        && t.CreatedAt <= importJob.CompletedAt)
                .Include(t => t.Categories)
                .OrderByDescending(t => t.CreatedAt)
                .Take(importJob.SuccessfulRows)
                .ToListAsync();

            var viewModel = new ImportResultsViewModel
            {
                ImportJob = importJob,
                CreatedTemplates = createdTemplates
            };

            return View(viewModel);
        }
        
        /// <summary>
        /// Forwards to the Index action of the Vendors controller.
        /// </summary>
        public IActionResult Vendors()
        {
            return RedirectToAction("Index", "Vendors");
        }

        /// <summary>
        /// Combines built-in presets from the preset service with the organization's active custom
        /// presets. Built-in entries get Id 0 and DateTime.MinValue, and the locked-name lookup
        /// ignores case, so "unit price" is locked too.
        /// </summary>
        public async Task<IActionResult> ManagePresets()
        {
            var user = await _userManager.GetUserAsync(User);

            // Mark properties that are used in import calculations
            var lockedProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Unit Price", "Used for selling price calculations and invoicing" },
                { "Cost", "Used for purchase cost tracking and profit calculations" }
            };

            var builtInPresets = _presetPropertyService.GetPresetPropertyDataTypes()
                .Select(kvp => new PresetPropertyViewModel
                {
                    Id = 0, // Use 0 for built-in presets since they don't have database IDs
                    PropertyName = kvp.Key,
                    DataType = kvp.Value,
                    IsBuiltIn = true,
                    IsLocked = lockedProperties.ContainsKey(kvp.Key),
                    LockedReason = lockedProperties.TryGetValue(kvp.Key, out var reason) ? reason : null,
                    CreatedBy = "System",
                    CreatedAt = DateTime.MinValue
                }).ToList();

            // Inactive presets are left out and sorted presets are projected in the database
            // query.
            var customPresets = await _context.PresetProperties
                .Where(p => p.OrganizationId == user!.OrganizationId && p.IsActive)
                .OrderBy(p => p.PropertyName)
                .Select(p => new PresetPropertyViewModel
                {
                    Id = p.Id,
                    CsvColumnName = p.CsvColumnName,
                    PropertyName = p.PropertyName,
                    DataType = p.DataType,
                    IsBuiltIn = false,
                    CreatedBy = p.CreatedBy,
                    CreatedAt = p.CreatedAt
                })
                .ToListAsync();

            var viewModel = new ManagePresetsViewModel
            {
                BuiltInPresets = builtInPresets,
                CustomPresets = customPresets
            };

            return View(viewModel);
        }

        /// <summary>
        /// An id from another organization gives NotFound, the same as a missing id.
        /// </summary>
        public async Task<IActionResult> EditPreset(int? id)
        {
            if (id == null)
                return NotFound();

            var user = await _userManager.GetUserAsync(User);
            var preset = await _context.PresetProperties
                .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == user!.OrganizationId);

            if (preset == null)
                return NotFound();

            var viewModel = new EditPresetViewModel
            {
                Id = preset.Id,
                CsvColumnName = preset.CsvColumnName,
                PropertyName = preset.PropertyName,
                DataType = preset.DataType
            };

            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditPreset(int id, EditPresetViewModel model)
        {
            // A route id that differs from the posted model id is treated as not found.
            if (id != model.Id)
                return NotFound();

            var user = await _userManager.GetUserAsync(User);
            var preset = await _context.PresetProperties
                .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == user!.OrganizationId);

            if (preset == null)
                return NotFound();

            // Check for duplicate preset properties (excluding current one)
            var propertyNameLower = model.PropertyName?.ToLower();
            var existingProperty = await _context.PresetProperties
                .AnyAsync(p => p.OrganizationId == user!.OrganizationId && p.Id != id
                            && p.PropertyName.ToLower() == propertyNameLower && p.IsActive);

            if (existingProperty)
            {
                ModelState.AddModelError("PropertyName", "A preset with this property name already exists.");
            }

            var csvColumnNameLower = model.CsvColumnName?.ToLower();
            var existingCsvColumn = await _context.PresetProperties
                .AnyAsync(p => p.OrganizationId == user!.OrganizationId && p.Id != id
                            && p.CsvColumnName.ToLower() == csvColumnNameLower && p.IsActive);

            if (existingCsvColumn)
            {
                ModelState.AddModelError("CsvColumnName", "A preset for this CSV column already exists.");
            }

            // IsValid also reflects model binding and validation errors, not only the duplicate
            // checks above.
            if (ModelState.IsValid)
            {
                preset.CsvColumnName = model.CsvColumnName;
                preset.PropertyName = model.PropertyName;
                preset.DataType = model.DataType;
                preset.UpdatedBy = user!.UserName;

                await _context.SaveChangesAsync();

                TempData["SuccessMessage"] = "Preset updated successfully.";
                return RedirectToAction(nameof(ManagePresets));
            }

            // Redisplays the form with the entered values and any errors.
            return View(model);
        }

        /// <summary>
        /// Builds a read-only view of the preset; nothing is changed by this action.
        /// </summary>
        public async Task<IActionResult> DeletePreset(int? id)
        {
            if (id == null)
                return NotFound();

            var user = await _userManager.GetUserAsync(User);
            var preset = await _context.PresetProperties
                .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == user!.OrganizationId);

            if (preset == null)
                return NotFound();

            var viewModel = new PresetPropertyViewModel
            {
                Id = preset.Id,
                CsvColumnName = preset.CsvColumnName,
                PropertyName = preset.PropertyName,
                DataType = preset.DataType,
                CreatedBy = preset.CreatedBy,
                CreatedAt = preset.CreatedAt
            };

            return View(viewModel);
        }

        /// <summary>
        /// Lists the organization's active import templates with Vendor and DefaultCategory loaded,
        /// ordered by vendor name and then template name.
        /// </summary>
        public async Task<IActionResult> Templates()
        {
            var user = await _userManager.GetUserAsync(User);
            var templates = await _context.ImportTemplates
                .Include(t => t.Vendor)
                .Include(t => t.DefaultCategory)
                .Where(t => t.OrganizationId == user!.OrganizationId && t.IsActive)
                .OrderBy(t => t.Vendor.Name)
                .ThenBy(t => t.Name)
                .ToListAsync();

            return View(templates);
        }
    }
}
