/*
 * Runs the column-mapping and template-assignment steps of a multi-step CSV import. The MapColumns
 * POST requires some column to be mapped to Name. It then stores the mapping, category, barcode,
 * template, split and dual-price choices as JSON on the ImportJob, may save presets and a pending
 * template name, and redirects to the next step. The TemplateAssignment GET groups data rows by
 * their combined template-column values and shows those groups beside the organization's
 * TemplateBuilders. Its POST stores the chosen assignment and moves on to split, category or
 * preview. The "__WHOLE_CSV__" sentinel that MapColumns writes lets TemplateAssignment skip
 * itself.
 */
using Flex.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Flex.ViewModels;

namespace Flex.Controllers;

/// <summary>
/// ImportController partial - Column mapping, template assignment
/// </summary>
public partial class ImportController
{
    #region Map Columns

    /// <summary>
    /// Every argument except id and the flag is raw form text, mostly JSON. The keys of mappingJson
    /// are CSV header names, which TemplateAssignment later looks up with headers.IndexOf.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> MapColumns(int id, string mappingJson, bool saveAsTemplate, string? templateName, string? presetsToSaveJson, string? categoryColumnsJson, string? barcodeColumnsJson, string? primaryBarcodeColumnHidden, string templateColumnsJson, string? splitColumnsJson, string? dualPriceConfigJson, string? wholeCsvTBJson)
    {
        // The null-forgiving operator assumes a signed-in user; a null user would throw at
        // user.OrganizationId.
        var user = (await _userManager.GetUserAsync(User))!;

        // Matching on OrganizationId as well as Id means a job from another organization gives the
        // same NotFound as an unknown id.
        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (importJob == null)
        {
            return NotFound();
        }

        try
        {
            // Parse mapping JSON
            Dictionary<string, JsonElement>? mappingDict;
            // When the mapping is empty the page is shown again with an error, and nothing on the
            // job is changed or saved.
            if (string.IsNullOrWhiteSpace(mappingJson))
            {
                ModelState.AddModelError("", "Please map at least one column.");
                // Recalculate view data
                return await MapColumns(id);
            }

            // Malformed JSON makes Deserialize throw, which falls to the outer catch and its
            // generic error message.
            mappingDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(mappingJson);

            // At least one mapping value must be an object whose propertyName is Name in any case,
            // so {"Title":{"propertyName":"name"}} passes. A value that is not an object makes
            // TryGetProperty throw and lands in the outer catch.
            if (mappingDict == null || !mappingDict.Values.Any(v =>
                v.TryGetProperty("propertyName", out var pn) &&
                pn.GetString()?.Equals("Name", StringComparison.OrdinalIgnoreCase) == true))
            {
                ModelState.AddModelError("", "Please map a column to the 'Name' property.");
                // Recalculate view data
                return await MapColumns(id);
            }

            // Save mapping and category columns
            importJob.ColumnMappingJson = mappingJson;
            // These assignments reach the database only through the SaveChangesAsync call below.
            // The vendor check can return before that call, and then this method does not save
            // them.
            importJob.CategoryColumnsJson = categoryColumnsJson;

            // Save barcode columns and primary barcode
            importJob.BarcodeColumnsJson = barcodeColumnsJson;
            importJob.PrimaryBarcodeColumn = primaryBarcodeColumnHidden;

            // Save template columns and split configuration
            importJob.TemplateColumnsJson = templateColumnsJson;
            importJob.SplitColumnsJson = splitColumnsJson;
            importJob.DualPriceConfigJson = dualPriceConfigJson;

            // If whole-CSV TB mode was chosen, create the sentinel + assignment and clear the multi-column list
            bool wholeCsvTBMode = false;
            // In whole-CSV mode a single TemplateBuilder assignment covers every row instead of
            // per-column groups.
            if (!string.IsNullOrWhiteSpace(wholeCsvTBJson))
            {
                // If the payload fails to parse, the error is only logged. wholeCsvTBMode stays
                // false and the submitted templateColumnsJson is kept.
                try
                {
                    var wholeCsvAssignment = JsonSerializer.Deserialize<TemplateAssignmentEntry>(wholeCsvTBJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (wholeCsvAssignment != null)
                    {
                        wholeCsvTBMode = true;
                        // This overwrites the submitted template columns with the one-element list
                        // ["__WHOLE_CSV__"]. TemplateAssignment and the check below both test for
                        // that exact form.
                        importJob.TemplateColumnsJson = JsonSerializer.Serialize(new List<string> { "__WHOLE_CSV__" });
                        // Pre-fill TemplateAssignmentJson with the whole-CSV assignment
                        var wholeCsvAssignmentDict = new Dictionary<string, TemplateAssignmentEntry> { ["__ALL__"] = wholeCsvAssignment };
                        importJob.TemplateAssignmentJson = JsonSerializer.Serialize(wholeCsvAssignmentDict);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse whole-CSV TB assignment");
                }
            }

            // If user re-selected multiple columns (cleared the whole-CSV choice), clear any stale whole-CSV assignment
            if (!wholeCsvTBMode && !string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
            {
                // A form that posts the sentinel list back without wholeCsvTBJson clears any
                // "__ALL__" assignment that is still stored. Text that is not a JSON string array
                // throws here and goes to the outer catch.
                var parsedCols = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson);
                if (parsedCols?.Count == 1 && parsedCols[0] == "__WHOLE_CSV__")
                {
                    importJob.TemplateAssignmentJson = null;
                }
            }

            // Save new cell-based presets if provided
            if (!string.IsNullOrWhiteSpace(presetsToSaveJson))
            {
                try
                {
                    // Preset failures are caught locally, so a bad preset payload only adds a
                    // warning and the mapping is still saved.
                    var presetsToSave = JsonSerializer.Deserialize<List<JsonElement>>(presetsToSaveJson);
                    if (presetsToSave != null && presetsToSave.Any())
                    {
                        await _presetPropertyService.SaveNewPresetsAsync(presetsToSave, user.OrganizationId, user.UserName);
                        var saveCount = presetsToSave.Count;
                        // The plural is chosen by count: 1 gives "property" and 3 gives
                        // "properties".
                        TempData["SuccessMessage"] = $"Successfully saved {saveCount} new preset propert{(saveCount > 1 ? "ies" : "y")} for future imports.";
                    }
                }
                catch (Exception presetEx)
                {
                    _logger.LogError(presetEx, "Error saving preset properties");
                    // Continue with import even if preset saving fails
                    TempData["WarningMessage"] = "Mapping saved successfully, but there was an error saving the preset properties.";
                }
            }

            // Handle template saving if requested
            if (saveAsTemplate && !string.IsNullOrWhiteSpace(templateName))
            {
                // Saving a template requires a vendor. This early return comes before
                // SaveChangesAsync, so no mapping change is saved by this request.
                if (!importJob.VendorId.HasValue)
                {
                    ModelState.AddModelError("", "A vendor must be selected to save a template.");
                    // Recalculate view data
                    return await MapColumns(id);
                }

                // Store template name in import job
                importJob.PendingTemplateName = templateName;
            }

            // One save writes every field set above.
            await _context.SaveChangesAsync();

            // Check if whole-CSV TB assignment should skip the template assignment step
            if (wholeCsvTBMode)
            {
                // Still need to go through split configuration if there are split columns
                if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsJson))
                {
                    // In whole-CSV mode, split columns send the user to ConfigureSplit. Otherwise
                    // the TemplateAssignment check below is skipped and the flow goes on to
                    // category mapping or preview.
                    var splitCols = JsonSerializer.Deserialize<List<string>>(importJob.SplitColumnsJson);
                    if (splitCols != null && splitCols.Any())
                        return RedirectToAction(nameof(ConfigureSplit), new { id = importJob.Id });
                }
            }

            // Flow order: MapColumns → TemplateAssignment → CategoryMapping → Preview

            // If TemplateColumns were specified, redirect to TemplateAssignment first
            if (!wholeCsvTBMode && !string.IsNullOrWhiteSpace(templateColumnsJson))
            {
                // The raw form value is read here, not importJob.TemplateColumnsJson. Outside
                // whole-CSV mode the two are the same text.
                var templateCols = JsonSerializer.Deserialize<List<string>>(templateColumnsJson);
                if (templateCols != null && templateCols.Any())
                {
                    return RedirectToAction(nameof(TemplateAssignment), new { id = importJob.Id });
                }
            }

            // Check if category columns were specified
            if (!string.IsNullOrWhiteSpace(categoryColumnsJson))
            {
                // Category mapping comes next only when at least one category column was chosen.
                // With none, the flow goes straight to Preview.
                var catCols = JsonSerializer.Deserialize<List<string>>(categoryColumnsJson);
                if (catCols != null && catCols.Any())
                {
                    return RedirectToAction(nameof(CategoryMapping), new { id = importJob.Id });
                }
            }

            // Skip to preview
            return RedirectToAction(nameof(Preview), new { id = importJob.Id });
        }
        catch (Exception ex)
        {
            // Any failure in the block, including JSON parse errors, is logged and the page is
            // shown again through the single-argument MapColumns overload.
            _logger.LogError(ex, "Error saving column mapping");
            ModelState.AddModelError("", "An error occurred while saving the mapping. Please try again.");
            // Recalculate view data
            return await MapColumns(id);
        }
    }

    #endregion

    #region Template Assignment

    /// <summary>
    /// Shows the template assignment page for a multi-column TemplateBuilder import.
    /// </summary>
    public async Task<IActionResult> TemplateAssignment(int? id)
    {
        // A missing id returns NotFound before any database access.
        if (!id.HasValue)
        {
            return NotFound();
        }

        var user = (await _userManager.GetUserAsync(User))!;

        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (importJob == null)
        {
            return NotFound();
        }

        // With no template columns this step does not apply, so the flow goes on to category
        // mapping.
        if (string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
        {
            return RedirectToAction(nameof(CategoryMapping), new { id = importJob.Id });
        }

        // If the JSON literal null is stored, the ?? fallback gives an empty list, and the check
        // below then redirects in the same way.
        var templateColumns = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson) ?? new List<string>();
        if (!templateColumns.Any())
        {
            return RedirectToAction(nameof(CategoryMapping), new { id = importJob.Id });
        }

        // If only one column was selected and it's the whole-CSV sentinel, skip this step
        if (templateColumns.Count == 1 && templateColumns[0] == "__WHOLE_CSV__")
        {
            // In whole-CSV mode the assignment was already written by MapColumns, so this step
            // goes straight to Preview.
            return RedirectToAction(nameof(Preview), new { id = importJob.Id });
        }

        // Parse CSV content
        var lines = importJob.CsvContent?.Split('\n', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        // Only lines from index 1 on are read as data, because the first non-empty line is taken
        // as the header row.
        var headers = GetCsvHeaders(importJob.CsvContent);

        // Get the Name column from mapping
        string? nameColumn = null;
        if (!string.IsNullOrWhiteSpace(importJob.ColumnMappingJson))
        {
            // The name column is the first mapping key whose value is an object with propertyName
            // equal to Name in any case. The ValueKind check skips values that are not objects
            // instead of throwing.
            var mappingDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(importJob.ColumnMappingJson);
            if (mappingDict != null)
            {
                nameColumn = mappingDict
                    .Where(kvp =>
                    {
                        if (kvp.Value.ValueKind == JsonValueKind.Object)
                        {
                            if (kvp.Value.TryGetProperty("propertyName", out var propertyNameElement))
                                return propertyNameElement.GetString()?.Equals("Name", StringComparison.OrdinalIgnoreCase) ?? false;
                        }
                        return false;
                    })
                    .Select(kvp => kvp.Key)
                    .FirstOrDefault();
            }
        }

        // If no column maps to Name, or the header is missing, nameIndex is -1 and rows are
        // labelled "Row 1", "Row 2" and so on.
        var nameIndex = nameColumn != null ? headers.IndexOf(nameColumn) : -1;

        // Group rows by unique combination of template column values
        var groupDictionary = new Dictionary<string, List<(string itemName, Dictionary<string, string> columnValues)>>(
            StringComparer.OrdinalIgnoreCase);

        // i counts lines after empty ones are removed, so "Row 1" is the first data line.
        for (int i = 1; i < lines.Length; i++)
        {
            var values = ParseCsvLine(lines[i]);
            var keyParts = new List<string>();
            var colValues = new Dictionary<string, string>();

            foreach (var col in templateColumns)
            {
                // A template column missing from the headers, or a short row, adds an empty
                // string. This keeps the key parts aligned with templateColumns.
                var idx = headers.IndexOf(col);
                var val = (idx >= 0 && idx < values.Count) ? values[idx].Trim() : "";
                keyParts.Add(val);
                colValues[col] = val;
            }

            // Trimmed values are joined with "|". For columns Brand and Size, the row "Acme"," L "
            // gives the key "Acme|L", shown as "Acme + L".
            var key = string.Join("|", keyParts);
            // A key made only of separators or blanks, such as "|" for two empty columns, becomes
            // the single "__EMPTY__" group.
            if (string.IsNullOrWhiteSpace(key.Replace("|", "")))
            {
                key = "__EMPTY__";
            }

            var itemName = nameIndex >= 0 && nameIndex < values.Count ? values[nameIndex].Trim() : $"Row {i}";

            // The comparer ignores case, so "ACME|L" and "acme|L" fall into one group, whose key
            // keeps the spelling seen first.
            if (!groupDictionary.ContainsKey(key))
            {
                groupDictionary[key] = new List<(string itemName, Dictionary<string, string> columnValues)>();
            }
            groupDictionary[key].Add((itemName, colValues));
        }

        // Build view model groups
        var vmGroups = new List<TemplateAssignmentGroup>();
        // Groups are listed in key order. "__EMPTY__" is shown as "(No value)" but sorts by its
        // own key text.
        foreach (var group in groupDictionary.OrderBy(g => g.Key))
        {
            var displayLabel = group.Key == "__EMPTY__"
                ? "(No value)"
                : group.Key.Replace("|", " + ");

            // Up to three rows from each group, in file order, are shown as examples. RowCount
            // still counts every row in the group.
            var examples = group.Value.Take(3).Select(r => new TemplateAssignmentExample
            {
                ItemName = r.itemName,
                ColumnValues = r.columnValues
            }).ToList();

            vmGroups.Add(new TemplateAssignmentGroup
            {
                Key = group.Key,
                DisplayLabel = displayLabel,
                RowCount = group.Value.Count,
                Examples = examples
            });
        }

        // Get TemplateBuilders belonging to the user's organization
        var existingTemplateBuilders = await _context.TemplateBuilders
            .Where(tb => tb.OrganizationId == user.OrganizationId && !tb.IsDeleted)
            .OrderBy(tb => tb.Name)
            .Select(tb => new ViewModels.TemplateBuilderOption
            {
                Id = tb.Id,
                Name = tb.Name,
                Description = tb.Description,
                ItemCount = tb.GeneratedTemplates.Count(t => !t.IsDeleted)
            })
            .ToListAsync();

        // Load existing assignment from DB if previously saved
        Dictionary<string, TemplateAssignmentEntry>? existingAssignment = null;
        // The saved assignment pre-fills the page. It may be the "__ALL__" entry written by
        // MapColumns or an earlier POST from this page.
        if (!string.IsNullOrWhiteSpace(importJob.TemplateAssignmentJson))
        {
            try
            {
                // Property names are matched case-insensitively, so both camelCase client JSON and
                // PascalCase server JSON are read. If parsing fails, the page is shown with no
                // pre-filled choices.
                existingAssignment = JsonSerializer.Deserialize<Dictionary<string, TemplateAssignmentEntry>>(
                    importJob.TemplateAssignmentJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading existing template assignment");
            }
        }

        // TemplateColumns is passed along so the view can label each group's key parts in the same
        // order the key was built.
        var viewModel = new TemplateAssignmentViewModel
        {
            ImportJobId = importJob.Id,
            FileName = importJob.FileName,
            Vendor = importJob.Vendor,
            TemplateColumns = templateColumns,
            Groups = vmGroups,
            ExistingTemplateBuilders = existingTemplateBuilders,
            ExistingAssignment = existingAssignment
        };

        return View(viewModel);
    }

    /// <summary>
    /// Saves TemplateBuilder assignments for multi-column imports.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> TemplateAssignment(int id, string templateAssignmentJson)
    {
        // Only the job is loaded here, since the view model is rebuilt only on the error path by
        // calling the GET action.
        var user = (await _userManager.GetUserAsync(User))!;

        var importJob = await _context.ImportJobs
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (importJob == null)
        {
            return NotFound();
        }

        try
        {
            // The submitted JSON is stored as it is, with no parsing or check against the groups.
            importJob.TemplateAssignmentJson = templateAssignmentJson;
            await _context.SaveChangesAsync();

            // Check if split columns were specified
            if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsJson))
            {
                // Split configuration comes before category mapping. A parse error here happens
                // after the assignment has already been saved.
                var splitCols = JsonSerializer.Deserialize<List<string>>(importJob.SplitColumnsJson);
                if (splitCols != null && splitCols.Any())
                {
                    return RedirectToAction(nameof(ConfigureSplit), new { id = importJob.Id });
                }
            }

            // Check if category columns were specified
            if (!string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson))
            {
                var catCols = JsonSerializer.Deserialize<List<string>>(importJob.CategoryColumnsJson);
                if (catCols != null && catCols.Any())
                {
                    return RedirectToAction(nameof(CategoryMapping), new { id = importJob.Id });
                }
            }

            // Skip to preview
            return RedirectToAction(nameof(Preview), new { id = importJob.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving template assignment");
            ModelState.AddModelError("", "An error occurred while saving the template assignment. Please try again.");
            // Calling the GET overload rebuilds the groups and options, so the page shows again
            // with the error added above.
            return await TemplateAssignment(id);
        }
    }

    #endregion
}
