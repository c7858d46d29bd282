/*
 * Builds the preview page for one import job. It loads the job within the current user's
 * organization and makes sure a column mapping exists, either by copying it from the job's
 * template or by sending the user to MapColumns. It then parses the stored CSV into rows keyed by
 * property name and collects number and date validation messages. When the template defines
 * transformations, it converts rows to header keys, runs the transformation service and converts
 * back. It then works out the categories for each row, flags rows whose name and template builder
 * match an existing item template, stores the mapping in TempData for UpdatePreview, and renders
 * the view.
 */
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers;

[Authorize(Policy = "ManageImports")]
public partial class ImportController : Controller
{
    /// <summary>
    /// Returns 404 when no id is given or when the job is not in the user's organization. It
    /// redirects to MapColumns when no mapping can be found and when any parsing step throws.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Preview(int? id)
    {
        if (!id.HasValue) return NotFound();

        // The organization filter in the query below makes a job from another organization look
        // the same as a missing one, so both return 404.
        var user = await _userManager.GetUserAsync(User);
        // Vendor and ImportTemplate are loaded eagerly because the template's mapping and
        // transformation JSON and the vendor for the view model are all read later in this action.
        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .Include(i => i.ImportTemplate)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (importJob == null) return NotFound();

        // If mapping was saved without template info, update it now
        if (string.IsNullOrWhiteSpace(importJob.ColumnMappingJson) && importJob.ImportTemplateId.HasValue && importJob.ImportTemplate != null)
        {
            // The template's mapping is saved onto the job itself, so later requests find it on
            // the job and skip this branch.
            importJob.ColumnMappingJson = importJob.ImportTemplate.ColumnMappingJson;
            await _context.SaveChangesAsync();
        }
        else if (string.IsNullOrWhiteSpace(importJob.ColumnMappingJson))
        {
            // No template and no mapping - redirect to map columns
            return RedirectToAction("MapColumns", new { id = importJob.Id });
        }

        // Everything in this block reads stored JSON and CSV text, so malformed mapping JSON or
        // any other exception ends in the catch below.
        try
        {
            // Parse column mappings - supports both simple string values and MappingInfo objects
            var mappingsJson = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(importJob.ColumnMappingJson);
            // Keyed by CSV header. Each value holds the target property name and the data type
            // used for validation.
            var columnMappings = new Dictionary<string, MappingInfo>();
            
            foreach (var kvp in mappingsJson!)
            {
                // An object entry is used only when it has both propertyName and dataType. Any
                // other value kind is ignored. Example:
                // {"Price":{"propertyName":"Cost","dataType":"Number"},"Title":"Name"} gives
                // Price→Cost/Number and Title→Name/Text.
                if (kvp.Value.ValueKind == JsonValueKind.Object)
                {
                    // New format with PropertyName and DataType
                    if (kvp.Value.TryGetProperty("propertyName", out var propName) &&
                        kvp.Value.TryGetProperty("dataType", out var dataType))
                    {
                        columnMappings[kvp.Key] = new MappingInfo
                        {
                            PropertyName = propName.GetString() ?? "",
                            DataType = dataType.GetString() ?? "Text"
                        };
                    }
                }
                else if (kvp.Value.ValueKind == JsonValueKind.String)
                {
                    // Old format - just a string. Use it as PropertyName with Text DataType
                    var propertyName = kvp.Value.GetString();
                    // An empty or whitespace string means the column is left unmapped, so it gets
                    // no entry.
                    if (!string.IsNullOrWhiteSpace(propertyName))
                    {
                        columnMappings[kvp.Key] = new MappingInfo
                        {
                            PropertyName = propertyName,
                            DataType = "Text"
                        };
                    }
                }
            }

            // Lines are split on '\n' with empty entries removed, so blank lines are not counted
            // as rows. lines[0] is the header row, and data starts at index 1.
            var lines = importJob.CsvContent!.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var headers = GetCsvHeaders(importJob.CsvContent);
            // Each dictionary holds one data line, keyed by the mapped property name rather than
            // the CSV header.
            var previewData = new List<Dictionary<string, string>>();
            var validationErrors = new List<string>();
            // Parse data first (all rows)
            for (int i = 1; i < lines.Length; i++)
            {
                var values = ParseCsvLine(lines[i]);
                var row = new Dictionary<string, string>();
                
                // Only the shorter of the header count and the value count is walked. A short row
                // lacks the later properties, and extra cells past the last header are dropped.
                for (int j = 0; j < Math.Min(headers.Count, values.Count); j++)
                {
                    var header = headers[j];
                    // Cells under unmapped headers never enter the row.
                    if (columnMappings.ContainsKey(header))
                    {
                        var value = values[j];
                        var mappingInfo = columnMappings[header];
                        
                        // Validate Number fields
                        if (mappingInfo.DataType == "Number" && !string.IsNullOrWhiteSpace(value))
                        {
                            // The cleaned text replaces the cell only when it parses as a double.
                            // Otherwise the raw text stays in the row and an error is recorded. In
                            // the message, i=1 is the first line after the header.
                            var cleanedValue = CleanNumericValue(value);
                            if (!double.TryParse(cleanedValue, out _))
                            {
                                validationErrors.Add($"Row {i}: '{value}' is not a valid number for {mappingInfo.PropertyName} (property will not be created)");
                            }
                            else
                            {
                                // Use the cleaned version
                                value = cleanedValue;
                            }
                        }
                        
                        // Validate Date fields
                        if (mappingInfo.DataType == "Date" && !string.IsNullOrWhiteSpace(value))
                        {
                            // Date cells are only checked with DateTime.TryParse. The value in the
                            // row is never rewritten.
                            if (!DateTime.TryParse(value, out _))
                            {
                                validationErrors.Add($"Row {i}: '{value}' is not a valid date for {mappingInfo.PropertyName} (property will not be created)");
                            }
                        }
                        
                        // If two headers map to the same property name, the later column in the
                        // row overwrites the earlier one.
                        row[mappingInfo.PropertyName] = value;
                    }
                }
                
                // A row is added for every data line, even one with no mapped cells. Before
                // transformations, previewData.Count therefore equals lines.Length - 1.
                previewData.Add(row);
            }

            // Apply transformations if template has them
            if (importJob.ImportTemplate != null && 
                (!string.IsNullOrWhiteSpace(importJob.ImportTemplate.GlobalTransformationsJson) ||
                 !string.IsNullOrWhiteSpace(importJob.ImportTemplate.ItemOverridesJson) ||
                 !string.IsNullOrWhiteSpace(importJob.ImportTemplate.NameTransformationsJson)))
            {
                // Transformation service works with column names, so we need to map back
                // Reverse the mapping to get column names
                var columnToProperty = new Dictionary<string, string>();
                // Reverse map from property name to header. When two headers share a property
                // name, the last one wins. The transformation call receives this map inverted back
                // to header→property as its third argument.
                foreach (var kvp in columnMappings)
                {
                    columnToProperty[kvp.Value.PropertyName] = kvp.Key;
                }

                // Convert preview data to use column names
                var dataWithColumnNames = previewData.Select(row =>
                {
                    // Each property-keyed row is rewritten with header keys. A property with no
                    // header in the reverse map is dropped.
                    var columnRow = new Dictionary<string, string>();
                    foreach (var kvp in row)
                    {
                        if (columnToProperty.TryGetValue(kvp.Key, out var columnName))
                        {
                            columnRow[columnName] = kvp.Value;
                        }
                    }
                    return columnRow;
                }).ToList();

                // Apply transformations
                var transformedResults = _transformationService.ApplyTransformations(
                    importJob.ImportTemplate, 
                    dataWithColumnNames,
                    columnToProperty.ToDictionary(kvp => kvp.Value, kvp => kvp.Key)
                );

                // Convert back to property names for preview
                previewData.Clear();
                // previewData is rebuilt from the result's values in their enumeration order. Each
                // key is looked up as a mapped header, and keys that are not mapped headers are
                // dropped.
                foreach (var transformedRow in transformedResults.Values)
                {
                    var propertyRow = new Dictionary<string, string>();
                    foreach (var kvp in transformedRow)
                    {
                        if (columnMappings.TryGetValue(kvp.Key, out var transformedMapping))
                        {
                            propertyRow[transformedMapping.PropertyName] = kvp.Value;
                        }
                    }
                    previewData.Add(propertyRow);
                }
            }

            // Carry forward pending template name from the mapping page
            var pendingTemplateName = importJob.PendingTemplateName;

            // --- Parse category assignments for preview ---
            var hasCategoryColumns = !string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson);
            // Keyed by zero-based previewData index, so that duplicate detection below can look up
            // a row's categories with the same index.
            var rowCategories = new Dictionary<int, List<PreviewCategoryInfo>>();

            if (hasCategoryColumns)
            {
                // The header names whose cells hold category values.
                var categoryColumns = JsonSerializer.Deserialize<List<string>>(importJob.CategoryColumnsJson!) ?? new List<string>();

                // Parse category mapping (how CSV values map to DB categories)
                var categoryMappingLegacy = new Dictionary<string, CategoryMappingEntry>(StringComparer.OrdinalIgnoreCase);
                // Each key is a raw CSV category value. Its entry either skips the value, creates
                // a new category, or points at an existing category id.
                if (!string.IsNullOrWhiteSpace(importJob.CategoryMappingJson))
                {
                    categoryMappingLegacy = JsonSerializer.Deserialize<Dictionary<string, CategoryMappingEntry>>(
                        importJob.CategoryMappingJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    ) ?? new Dictionary<string, CategoryMappingEntry>(StringComparer.OrdinalIgnoreCase);
                }

                // Load all existing categories for resolution
                var existingCategoriesForRows = await _context.ItemCategories
                    .Where(c => c.OrganizationId == user.OrganizationId && c.TemplateBuilderId == null)
                    .ToDictionaryAsync(c => c.Id, c => c);

                // Only categories without a TemplateBuilderId are loaded for resolving ids. The
                // loop walks the data lines while a preview row exists: with 10 lines and 10 rows,
                // i runs from 1 to 10, and fewer transformed rows shorten it. Cells are parsed
                // again from the raw CSV line, so categories come from the original text, not from
                // the transformed values.
                for (int i = 1; i < Math.Min(lines.Length, previewData.Count + 1); i++)
                {
                    var rowIdx = i - 1; // previewData index (0-based)
                    var rowValues = ParseCsvLine(lines[i]);
                    var categories = new List<PreviewCategoryInfo>();
                    // Across all category columns of one row, this keeps any existing category or
                    // ancestor id from being listed twice.
                    var seenIds = new HashSet<int>();

                    foreach (var catCol in categoryColumns)
                    {
                        // Uses an exact, first-match header lookup. A column missing from the
                        // headers, or lying past the end of this row, counts as an empty cell.
                        var colIdx = headers.IndexOf(catCol);
                        var cellValue = colIdx >= 0 && colIdx < rowValues.Count ? rowValues[colIdx] : null;
                        if (string.IsNullOrWhiteSpace(cellValue)) continue;

                        // One cell can hold several category values, and each one is resolved
                        // separately.
                        var parsedValues = ParseCategoryValues(cellValue);
                        
                        // Resolve each value into preview categories
                        foreach (var csvValue in parsedValues)
                        {
                            // Check mapping (case-insensitive lookup)
                            CategoryMappingEntry? mapping = null;
                            if (categoryMappingLegacy.TryGetValue(csvValue, out var directMapping))
                            {
                                mapping = directMapping;
                            }

                            if (mapping != null)
                            {
                                // A skipped value does not appear in the preview at all.
                                if (mapping.Skip) continue;
                                
                                if (mapping.CreateNew)
                                {
                                    // The name set in the mapping takes precedence over the CSV
                                    // text. A new entry is added only once per row, compared by
                                    // case-insensitive name against other new entries.
                                    var newCatName = !string.IsNullOrWhiteSpace(mapping.CategoryName) 
                                        ? mapping.CategoryName.Trim() 
                                        : csvValue.Trim();
                                    if (!categories.Any(c => c.Name.Equals(newCatName, StringComparison.OrdinalIgnoreCase) && c.IsNew))
                                    {
                                        categories.Add(new PreviewCategoryInfo { Name = newCatName, IsNew = true });
                                    }
                                    // Track ancestors of parent for new categories too
                                    if (mapping.ParentCategoryId.HasValue)
                                    {
                                        // The parent and all its ancestors are shown flagged as
                                        // ancestors. An id is marked seen before the dictionary
                                        // lookup, so an id that is not among the loaded categories
                                        // is recorded but not displayed.
                                        var ancestorsOfNew = await _categoryPropagationService.GetAncestorCategoryIdsAsync(mapping.ParentCategoryId.Value);
                                        ancestorsOfNew.Add(mapping.ParentCategoryId.Value);
                                        foreach (var aid in ancestorsOfNew)
                                        {
                                            if (seenIds.Add(aid) && existingCategoriesForRows.TryGetValue(aid, out var ancestor))
                                                categories.Add(new PreviewCategoryInfo { Name = ancestor.Name, IsAncestor = true });
                                        }
                                    }
                                }
                                else if (mapping.CategoryId.HasValue && seenIds.Add(mapping.CategoryId.Value))
                                {
                                    // A mapped id is shown only when it is among the loaded
                                    // categories, and then its ancestors follow, flagged
                                    // IsAncestor. Nothing is added when the mapping has neither
                                    // CreateNew nor a CategoryId, or when the id was already seen
                                    // for this row.
                                    if (existingCategoriesForRows.TryGetValue(mapping.CategoryId.Value, out var matchedCategory))
                                    {
                                        categories.Add(new PreviewCategoryInfo { Name = matchedCategory.Name });
                                        
                                        var mappingAncestorIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(mapping.CategoryId.Value);
                                        foreach (var aid in mappingAncestorIds)
                                        {
                                            if (seenIds.Add(aid) && existingCategoriesForRows.TryGetValue(aid, out var ancestor))
                                                categories.Add(new PreviewCategoryInfo { Name = ancestor.Name, IsAncestor = true });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No mapping — check if it likely already exists for display
                                if (!categories.Any(c => c.Name.Equals(csvValue.Trim(), StringComparison.OrdinalIgnoreCase)))
                                {
                                    // An unmapped value is shown as new unless a category with the
                                    // same trimmed name, compared case-insensitively, is already
                                    // listed for this row.
                                    categories.Add(new PreviewCategoryInfo { Name = csvValue.Trim(), IsNew = true });
                                }
                            }
                        }
                    }

                    // A row whose category cells are all empty still gets an empty list.
                    rowCategories[rowIdx] = categories;
                }
            }

            // --- Build duplicate detection for preview ---
            var duplicates = new List<DuplicateItemInfo>();
            // The header names whose combined values select a template builder assignment for each
            // row.
            var templateColumns = new List<string>();
            if (!string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
                templateColumns = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson) ?? new List<string>();

            // Keys are the joined template-column values, or the special keys built below.
            var templateAssignments = new Dictionary<string, TemplateAssignmentEntry>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(importJob.TemplateAssignmentJson))
            {
                templateAssignments = JsonSerializer.Deserialize<Dictionary<string, TemplateAssignmentEntry>>(
                    importJob.TemplateAssignmentJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                ) ?? new Dictionary<string, TemplateAssignmentEntry>(StringComparer.OrdinalIgnoreCase);
            }

            // Duplicate detection only runs when a column is mapped to Name
            var nameMapping = columnMappings.FirstOrDefault(m => m.Value.PropertyName.Equals("Name", StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary returns a default pair with a null key when no
            // property is named Name. This check then skips duplicate detection entirely.
            if (!string.IsNullOrEmpty(nameMapping.Key))
            {
                // Pre-load all TBModel types for org
                var allTemplates = await _context.ItemTemplates
                    .Where(t => t.OrganizationId == user.OrganizationId && !t.IsDeleted)
                    .Select(t => new
                    {
                        t.Id,
                        t.Name,
                        t.TemplateBuilderId,
                        TBName = t.TemplateBuilder != null ? t.TemplateBuilder.Name : null,
                        CategoryNames = t.Categories.Where(c => !c.IsDeleted).Select(c => c.Name).ToList()
                    })
                    .ToListAsync();

                // Key is (lowercased name, TemplateBuilderId), with a null name treated as "".
                // When several templates share a key, the first returned by the query is kept.
                var existingItemsLookup = allTemplates
                    .GroupBy(t => ((t.Name?.ToLower() ?? ""), t.TemplateBuilderId))
                    .ToDictionary(g => g.Key, g => g.First());

                // i is a previewData index, and the raw line for row i is lines[i + 1].
                for (int i = 0; i < previewData.Count; i++)
                {
                    var row = previewData[i];
                    // Rows without a non-blank "Name" value cannot be matched and are skipped.
                    if (!row.TryGetValue("Name", out var previewItemName) || string.IsNullOrWhiteSpace(previewItemName)) continue;

                    // Resolve template for this row
                    int? previewTemplateId = null;
                    string? previewTBName = null;

                    if (templateColumns.Any())
                    {
                        // Template column values are read again from the raw CSV line, not from
                        // the preview row.
                        var rowValues = ParseCsvLine(lines[i + 1]);
                        string assignKey;
                        // The single marker column "__WHOLE_CSV__" applies one assignment, stored
                        // under "__ALL__", to every row.
                        if (templateColumns.Count == 1 && templateColumns[0] == "__WHOLE_CSV__")
                        {
                            assignKey = "__ALL__";
                        }
                        else
                        {
                            var tcValues = new List<string>();
                            foreach (var col in templateColumns)
                            {
                                var ci = headers.IndexOf(col);
                                tcValues.Add(ci >= 0 && ci < rowValues.Count ? rowValues[ci].Trim() : "");
                            }
                            // Example: columns Brand and Type with values "Acme" and "Widget" give
                            // "Acme|Widget". With two blank cells the key is "|", which becomes ""
                            // once the pipes are removed, so "__EMPTY__" is used instead.
                            assignKey = string.Join("|", tcValues);
                            if (string.IsNullOrWhiteSpace(assignKey.Replace("|", ""))) assignKey = "__EMPTY__";
                        }

                        // With no assignment, previewTemplateId stays null, so the row is compared
                        // only against templates that have no TemplateBuilderId.
                        if (templateAssignments.TryGetValue(assignKey, out var assignment))
                        {
                            // For "create", a template builder that already exists under the new
                            // name supplies its id. Otherwise the id stays null. This runs one
                            // query per row that has a create assignment.
                            previewTBName = assignment.Action == "create" ? assignment.NewTemplateName : assignment.ExistingTemplateName;
                            if (assignment.Action == "existing" && assignment.ExistingTemplateId.HasValue)
                                previewTemplateId = assignment.ExistingTemplateId.Value;
                            else if (assignment.Action == "create")
                            {
                                // Look up the template by name
                                var existingTb = await _context.TemplateBuilders
                                    .FirstOrDefaultAsync(tb => tb.OrganizationId == user.OrganizationId
                                        && !tb.IsDeleted && tb.Name == assignment.NewTemplateName);
                                previewTemplateId = existingTb?.Id;
                            }
                        }
                    }

                    // Lowercasing matches the lookup's key. Example: "Widget" with template
                    // builder 5 looks up ("widget", 5).
                    var existingKey = (previewItemName.ToLower(), previewTemplateId);

                    if (existingItemsLookup.TryGetValue(existingKey, out var existingItem))
                    {
                        // Ancestor entries are left out of the imported list, and both category
                        // lists are sorted by name.
                        var importedCats = rowCategories.TryGetValue(i, out var cats) 
                            ? cats.Where(c => !c.IsAncestor).Select(c => c.Name).OrderBy(n => n).ToList() 
                            : new List<string>();
                        
                        // RowIndex is the zero-based previewData index, the same index used for
                        // rowCategories.
                        duplicates.Add(new DuplicateItemInfo
                        {
                            RowIndex = i,
                            ItemName = previewItemName,
                            TBName = previewTBName,
                            ExistingItemId = existingItem.Id,
                            ExistingItemName = existingItem.Name,
                            ExistingCategories = existingItem.CategoryNames.OrderBy(n => n).ToList(),
                            ImportedCategories = importedCats
                        });
                    }
                }
            }

            // UpdatePreview reads the mapping of the preview on screen from here.
            TempData[$"ImportPreview_{importJob.Id}"] = JsonSerializer.Serialize(new { ImportJobId = importJob.Id, Mappings = columnMappings });

            // TotalRows counts every data line after the header. DisplayedRows is the count after
            // any transformations and may differ. BulkDuplicatesOnly turns on above 50 duplicates,
            // so 51 gives true and 50 gives false.
            var model = new PreviewImportViewModel
            {
                ImportJobId = importJob.Id,
                FileName = importJob.FileName!,
                Vendor = importJob.Vendor,
                ColumnMappings = columnMappings,
                PreviewData = previewData,
                ValidationErrors = validationErrors,
                TotalRows = lines.Length - 1,
                DisplayedRows = previewData.Count,
                PendingTemplateName = pendingTemplateName,
                HasCategoryColumns = hasCategoryColumns,
                RowCategories = rowCategories,
                Duplicates = duplicates,
                BulkDuplicatesOnly = duplicates.Count > 50
            };

            return View(model);
        }
        catch (Exception ex)
        {
            // The exception is logged, and the user gets a generic message through TempData, which
            // lasts across the redirect back to MapColumns.
            _logger.LogError(ex, "Error generating preview");
            TempData["ErrorMessage"] = "Error generating preview. Please check your column mappings.";
            return RedirectToAction("MapColumns", new { id = importJob.Id });
        }
    }
}
