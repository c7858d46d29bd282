/*
 * Drives the split-column and category-mapping steps of a CSV import wizard, plus soft deletion of
 * import jobs. Each step loads the current user's ImportJob, scoped to that user's OrganizationId,
 * and reads settings that earlier steps stored as JSON on the job. ConfigureSplit groups rows by
 * their item-template key so the view can configure each split column per template. The split POST
 * stores the result and goes to CategoryMapping if category columns were chosen, otherwise to
 * Preview. CategoryMapping counts category values, auto-matches them to the organization's
 * categories, and overlays any saved choices before saving and moving to Preview.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Imports.Import;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace Flex.Controllers;

public partial class ImportController : Controller
{
    // GET: Import/ConfigureSplit/5
    public async Task<IActionResult> ConfigureSplit(int? id)
    {
        // A missing route id gives 404 before any database access.
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i =>
                i.Id == id && i.OrganizationId == user!.OrganizationId
            );

        if (importJob == null)
        {
            return NotFound();
        }

        // Only Pending jobs can be configured; any other status sends the user back to the list
        // with an error message.
        if (importJob.Status != ImportStatus.Pending)
        {
            TempData["ErrorMessage"] = "This import has already been processed.";
            return RedirectToAction(nameof(Index));
        }

        // Deserialize split columns config
        var splitColumns = new List<string>();
        // Each JSON field is optional: blank text or a JSON null leaves the empty default in
        // place.
        if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsJson))
        {
            splitColumns =
                JsonSerializer.Deserialize<List<string>>(importJob.SplitColumnsJson)
                ?? new List<string>();
        }

        // If no split columns were selected, redirect to category mapping
        if (!splitColumns.Any())
        {
            // With no split columns this step has nothing to show, so the wizard moves on;
            // CategoryMapping in turn redirects to Preview when no category columns are set.
            return RedirectToAction(
                nameof(CategoryMapping),
                new { id = importJob.Id }
            );
        }

        // Deserialize template assignment
        var templateAssignment = new Dictionary<
            string,
            TemplateAssignmentEntry
        >();
        if (!string.IsNullOrWhiteSpace(importJob.TemplateAssignmentJson))
        {
            templateAssignment =
                JsonSerializer.Deserialize<
                    Dictionary<string, TemplateAssignmentEntry>
                >(
                    importJob.TemplateAssignmentJson,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                    }
                ) ?? new Dictionary<string, TemplateAssignmentEntry>();
        }

        // Deserialize template columns (for multi-column)
        var templateColumns = new List<string>();
        if (!string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
        {
            templateColumns =
                JsonSerializer.Deserialize<List<string>>(
                    importJob.TemplateColumnsJson
                ) ?? new List<string>();
        }

        // Parse CSV headers and data
        var headers = GetCsvHeaders(importJob.CsvContent);
        // Blank lines are dropped, so the row indexes below count only non-empty lines, with the
        // header at index 0.
        var lines = importJob.CsvContent.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries
        );

        // Get column mapping to find which CSV column maps to "Name"
        var columnMapping = new Dictionary<string, JsonElement>();
        if (!string.IsNullOrWhiteSpace(importJob.ColumnMappingJson))
        {
            columnMapping =
                JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                    importJob.ColumnMappingJson
                ) ?? new Dictionary<string, JsonElement>();
        }

        // Find the CSV column mapped to "Name" property
        string? nameColumn = null;
        // ColumnMapping values that are JSON objects carry a "propertyName"; the first CSV column
        // whose propertyName equals "Name" (case-insensitive) supplies item names. If none
        // matches, items are labelled by row number.
        foreach (var kvp in columnMapping)
        {
            if (kvp.Value.ValueKind == JsonValueKind.Object)
            {
                if (
                    kvp.Value.TryGetProperty("propertyName", out var propName)
                    && (
                        propName.GetString()?.Equals(
                            "Name",
                            StringComparison.OrdinalIgnoreCase
                        ) ?? false
                    )
                )
                {
                    nameColumn = kvp.Key;
                    break;
                }
            }
        }

        // Build TB groups per split column
        var columnTBGroups =
            new Dictionary<string, List<SplitColumnTBGroup>>();

        // A split column missing from the headers is skipped, so it gets no entry in
        // ColumnTBGroups.
        foreach (var splitCol in splitColumns)
        {
            var splitColIndex = headers.IndexOf(splitCol);
            if (splitColIndex < 0)
                continue;

            var nameColIndex = nameColumn != null ? headers.IndexOf(nameColumn) : -1;

            // Group items by TB assignment key
            var tbKeyToRows = new Dictionary<string, List<(string ItemName, string ColumnValue)>>();

            // Starts at 1 to skip the header line; rows too short to reach the split column are
            // ignored.
            for (int i = 1; i < lines.Length; i++)
            {
                var row = ParseCsvLine(lines[i]);
                if (row.Count <= splitColIndex)
                    continue;

                string tbKey;
                // The "__WHOLE_CSV__" marker means one template for the whole file, so every row
                // lands in a single "__ALL__" group.
                if (templateColumns.Count == 1 && templateColumns[0] == "__WHOLE_CSV__")
                {
                    tbKey = "__ALL__";
                }
                else
                {
                    // Build composite TB key from template columns
                    var tbKeyParts = new List<string>();
                    foreach (var tplCol in templateColumns)
                    {
                        var tplColIndex = headers.IndexOf(tplCol);
                        if (tplColIndex >= 0 && tplColIndex < row.Count)
                            tbKeyParts.Add(row[tplColIndex].Trim());
                        else
                            tbKeyParts.Add("");
                    }
                    tbKey = string.Join("|", tbKeyParts);
                    // Example: template columns Brand and Type with values "Acme" and " Drill "
                    // give the key "Acme|Drill". If both cells are blank or missing, the key is
                    // "|", every part is blank, and it becomes "__EMPTY__". An empty template
                    // column list gives "" and ends up the same way.
                    if (string.IsNullOrWhiteSpace(tbKey) || tbKeyParts.All(string.IsNullOrWhiteSpace))
                        tbKey = "__EMPTY__";
                }

                // Fallback names use the line index, so the first data line is "Row 1".
                var itemName = nameColIndex >= 0 && nameColIndex < row.Count
                    ? row[nameColIndex].Trim()
                    : $"Row {i}";

                var colValue = row[splitColIndex].Trim();

                if (!tbKeyToRows.ContainsKey(tbKey))
                    tbKeyToRows[tbKey] = new List<(string, string)>();
                tbKeyToRows[tbKey].Add((itemName, colValue));
            }

            // Aggregate into SplitColumnTBGroups
            var groups = new List<SplitColumnTBGroup>();

            foreach (var (tbKey, rows) in tbKeyToRows)
            {
                // The key matches the one built when templates were assigned; with no saved entry,
                // assignment stays null and the group is treated as a new, unassigned template.
                templateAssignment.TryGetValue(tbKey, out var assignment);

                var tbDisplayName = tbKey == "__EMPTY__"
                    ? "(No Item Template)"
                    : tbKey.Replace("|", " / ");

                // Anything other than an "existing" action counts as not existing, and the group
                // then loads no properties.
                var isExisting = assignment?.Action == "existing";
                var existingTBId = assignment?.ExistingTemplateId;

                // Display name precedence: existing template name (for "existing"), then new
                // template name, then the key with "|" shown as " / ".
                if (assignment != null)
                {
                    if (isExisting && !string.IsNullOrWhiteSpace(assignment.ExistingTemplateName))
                        tbDisplayName = assignment.ExistingTemplateName;
                    else if (!string.IsNullOrWhiteSpace(assignment.NewTemplateName))
                        tbDisplayName = assignment.NewTemplateName;
                }

                // Load existing properties if applicable
                var existingProps = new List<ExistingTBPropertyInfo>();
                // Properties are limited to non-deleted ones on a template owned by the user's
                // organization and sorted by DisplayOrder. This runs one query for each group that
                // uses an existing template.
                if (isExisting && existingTBId.HasValue)
                {
                    var props = await _context.TemplateBuilderProperties
                        .Where(p =>
                            p.TemplateBuilderId == existingTBId.Value
                            && !p.IsDeleted
                            && p.TemplateBuilder.OrganizationId
                                == user!.OrganizationId
                        )
                        .Include(p => p.Options)
                        .OrderBy(p => p.DisplayOrder)
                        .ToListAsync();

                    // Option values are flattened to strings in their display order so the view
                    // can compare CSV values against them.
                    existingProps = props.Select(p => new ExistingTBPropertyInfo
                    {
                        Id = p.Id,
                        Name = p.PropertyName,
                        DataType = p.DataType.ToString(),
                        ExistingOptions = p.Options.OrderBy(o => o.DisplayOrder)
                            .Select(o => o.Value).ToList(),
                    }).ToList();
                }

                // Sample values
                var uniqueValues = rows
                    .Select(r => r.ColumnValue)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct()
                    .ToList();

                // SampleValues holds the first 10 distinct non-blank values in row order, while
                // AllUniqueValues keeps every one. Examples take the first 5 rows as they stand,
                // blank values included.
                groups.Add(new SplitColumnTBGroup
                {
                    TBKey = tbKey,
                    TBDisplayName = tbDisplayName,
                    IsExistingTB = isExisting,
                    ExistingTBId = existingTBId,
                    ExistingProperties = existingProps,
                    SampleValues = uniqueValues.Take(10).ToList(),
                    AllUniqueValues = uniqueValues,
                    Examples = rows.Take(5).Select(r => new SplitColumnExample
                    {
                        ItemName = r.ItemName,
                        ColumnValue = r.ColumnValue,
                    }).ToList(),
                });
            }

            // An existing entry for a split column listed twice is overwritten.
            columnTBGroups[splitCol] = groups;
        }

        var viewModel = new SplitColumnsViewModel
        {
            ImportJobId = importJob.Id,
            FileName = importJob.FileName,
            Vendor = importJob.Vendor,
            SplitColumns = splitColumns,
            ColumnTBGroups = columnTBGroups,
            ExistingConfigJson = importJob.SplitColumnsConfigJson,
        };

        return View(viewModel);
    }

    // POST: Import/ConfigureSplit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfigureSplit(int id, string splitConfigJson)
    {
        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs.FirstOrDefaultAsync(i =>
            i.Id == id && i.OrganizationId == user!.OrganizationId
        );

        if (importJob == null)
        {
            return NotFound();
        }

        try
        {
            // Save the split configuration
            importJob.SplitColumnsConfigJson = splitConfigJson;
            
            // The config text is saved as-is without parsing; its shape is defined by the
            // ConfigureSplit view.
            await _context.SaveChangesAsync();

            // Check if category mapping is needed before preview
            if (!string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson))
            {
                // Category columns are re-read after saving to decide the next step: any listed
                // column goes to CategoryMapping, and an empty or null list goes straight to
                // Preview.
                var categoryColumns =
                    JsonSerializer.Deserialize<List<string>>(
                        importJob.CategoryColumnsJson
                    );
                if (categoryColumns != null && categoryColumns.Any())
                {
                    // Redirect to category mapping
                    return RedirectToAction(
                        nameof(CategoryMapping),
                        new { id = importJob.Id }
                    );
                }
            }

            return RedirectToAction(nameof(Preview), new { id = importJob.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving split configuration");
            ModelState.AddModelError(
                "",
                "An error occurred while saving the split configuration. Please try again."
            );
            // On failure the GET action rebuilds the page, and the model error added above stays
            // in ModelState for the view.
            return await ConfigureSplit(id);
        }
    }

    // GET: Import/CategoryMapping/5
    public async Task<IActionResult> CategoryMapping(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i =>
                i.Id == id && i.OrganizationId == user!.OrganizationId
            );

        if (importJob == null)
        {
            return NotFound();
        }

        // Without category columns the mapping step is skipped entirely.
        if (string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson))
        {
            // No category columns selected, skip to preview
            return RedirectToAction(
                nameof(Preview),
                new { id = importJob.Id }
            );
        }

        // Deserialize category columns
        var categoryColumns =
            JsonSerializer.Deserialize<List<string>>(
                importJob.CategoryColumnsJson
            ) ?? new List<string>();

        if (!categoryColumns.Any())
        {
            return RedirectToAction(
                nameof(Preview),
                new { id = importJob.Id }
            );
        }

        // Parse CSV to extract unique category values
        var lines =
            importJob.CsvContent?.Split(
                '\n',
                StringSplitOptions.RemoveEmptyEntries
            )
            ?? Array.Empty<string>();
        // Column lookups below are exact IndexOf matches against this header list.
        var headers = GetCsvHeaders(importJob.CsvContent);

        // Case-insensitive keys make "Tools" and "tools" one entry; the casing seen first is the
        // one kept and shown.
        var categoryValueCounts = new Dictionary<
            string,
            int
        >(StringComparer.OrdinalIgnoreCase);

        // Extract all category values from CSV
        for (int i = 1; i < lines.Length; i++)
        {
            // The loop starts at index 1, skipping the header line, and every category column of
            // each row is read.
            var row = ParseCsvLine(lines[i]);

            foreach (var categoryCol in categoryColumns)
            {
                var colIndex = headers.IndexOf(categoryCol);
                if (colIndex < 0 || colIndex >= row.Count)
                    continue;

                // Cells that are missing or blank add nothing to the counts.
                var rawValue = row[colIndex]?.Trim();
                if (string.IsNullOrWhiteSpace(rawValue))
                    continue;

                // Parse comma-separated values
                var values = ParseCategoryValues(rawValue);

                foreach (var value in values)
                {
                    // A value counts once per cell, because ParseCategoryValues removes repeats
                    // within a cell, but it can count several times per row if it appears in more
                    // than one category column.
                    if (categoryValueCounts.ContainsKey(value))
                    {
                        categoryValueCounts[value]++;
                    }
                    else
                    {
                        categoryValueCounts[value] = 1;
                    }
                }
            }
        }

        // Get existing categories for this organization (only non-TB categories)
        var existingCategories = await _context
            .ItemCategories.Where(c =>
                c.OrganizationId == user!.OrganizationId
                && c.TemplateBuilderId == null
            )
            .OrderBy(c => c.Name)
            .ToListAsync();

        // Perform automatic matching for each extracted value
        var categoryMatches = new Dictionary<string, CategoryMatchResult>();

        // Every distinct value gets its own match result against the same category list, which is
        // ordered by name, so ties go to the first name alphabetically.
        foreach (var csvValue in categoryValueCounts.Keys)
        {
            var matchResult = MatchCategoryValue(csvValue, existingCategories);
            categoryMatches[csvValue] = matchResult;
        }

        // Load existing mapping if available
        if (!string.IsNullOrWhiteSpace(importJob.CategoryMappingJson))
        {
            try
            {
                var existingMapping =
                    JsonSerializer.Deserialize<
                        Dictionary<string, CategoryMappingEntry>
                    >(importJob.CategoryMappingJson);
                // Saved choices replace the automatic ones, but only for values still in the CSV.
                // The lookup here is case-sensitive, because categoryMatches uses the default
                // comparer.
                if (existingMapping != null)
                {
                    foreach (var kvp in existingMapping)
                    {
                        // Only the selection fields are overwritten; MatchType, MatchedCategory
                        // and MatchConfidence keep their automatic values.
                        if (categoryMatches.ContainsKey(kvp.Key))
                        {
                            categoryMatches[kvp.Key].SelectedCategoryId =
                                kvp.Value.CategoryId;
                            categoryMatches[kvp.Key].CreateNew =
                                kvp.Value.CreateNew;
                            categoryMatches[kvp.Key].Skip =
                                kvp.Value.Skip;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Saved mapping JSON that cannot be read is logged and ignored, so the page still
                // shows the automatic matches.
                _logger.LogWarning(
                    ex,
                    "Error loading existing category mappings"
                );
            }
        }

        var viewModel = new CategoryMappingViewModel
        {
            ImportJobId = importJob.Id,
            FileName = importJob.FileName,
            Vendor = importJob.Vendor,
            CategoryColumns = categoryColumns,
            CategoryMatches = categoryMatches,
            ExistingCategories = existingCategories,
            CategoryValueCounts = categoryValueCounts,
        };

        return View(viewModel);
    }

    // POST: Import/CategoryMapping/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CategoryMapping(
        int id,
        string categoryMappingJson
    )
    {
        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs.FirstOrDefaultAsync(i =>
            i.Id == id && i.OrganizationId == user!.OrganizationId
        );

        if (importJob == null)
        {
            return NotFound();
        }

        try
        {
            // Save the category mapping
            importJob.CategoryMappingJson = categoryMappingJson;
            
            await _context.SaveChangesAsync();

            return RedirectToAction(nameof(Preview), new { id = importJob.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving category mapping");
            ModelState.AddModelError(
                "",
                "An error occurred while saving the category mapping. Please try again."
            );
            // Re-renders through the GET action; CategoryMapping GET may itself redirect to
            // Preview if the category columns are now empty.
            return await CategoryMapping(id);
        }
    }

    private List<string> ParseCategoryValues(string rawValue)
    {
        // Example: "Tools; tools / Garden|" splits into "Tools", "tools" and "Garden"; the empty
        // trailing piece is dropped and the case-insensitive Distinct keeps "Tools" and "Garden".
        if (string.IsNullOrWhiteSpace(rawValue))
            return new List<string>();

        // Split by comma, semicolon, pipe, or slash
        var delimiters = new[] { ',', ';', '|', '/' };
        // Trimming happens after splitting, so whitespace-only pieces left by " , " are removed by
        // the Where.
        var values = rawValue
            .Split(delimiters, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return values;
    }

    private CategoryMatchResult MatchCategoryValue(
        string csvValue,
        List<ItemCategory> existingCategories
    )
    {
        var matchResult = new CategoryMatchResult { CsvValue = csvValue };

        // 1. Check for exact match (case-insensitive)
        var exactMatch = existingCategories.FirstOrDefault(c =>
            c.Name.Equals(csvValue, StringComparison.OrdinalIgnoreCase)
        );

        // Stages are tried in order and the first hit returns: exact at confidence 100, then
        // contains at 75, then fuzzy at 80 or more. Otherwise CreateNew is set.
        if (exactMatch != null)
        {
            matchResult.MatchType = CategoryMatchType.ExactMatch;
            matchResult.MatchedCategory = exactMatch;
            matchResult.SelectedCategoryId = exactMatch.Id;
            matchResult.MatchConfidence = 100;
            return matchResult;
        }

        // 2. Check for contains match (bidirectional)
        var containsMatch = existingCategories.FirstOrDefault(c =>
            c.Name.Contains(csvValue, StringComparison.OrdinalIgnoreCase)
            || csvValue.Contains(c.Name, StringComparison.OrdinalIgnoreCase)
        );

        // Containment works in either direction: CSV value "Power Tools" matches category "Tools",
        // and CSV value "Tool" matches category "Tools".
        if (containsMatch != null)
        {
            matchResult.MatchType = CategoryMatchType.ContainsMatch;
            matchResult.MatchedCategory = containsMatch;
            matchResult.SelectedCategoryId = containsMatch.Id;
            matchResult.MatchConfidence = 75;
            return matchResult;
        }

        // 3. Check for fuzzy match (Levenshtein distance)
        var (fuzzyMatch, confidence) = FindBestFuzzyMatch(
            csvValue,
            existingCategories
        );

        // The fuzzy stage is reached only when neither exact nor contains matched, and a best
        // score under 80 falls through to creating a new category.
        if (fuzzyMatch != null && confidence >= 80)
        {
            matchResult.MatchType = CategoryMatchType.FuzzyMatch;
            matchResult.MatchedCategory = fuzzyMatch;
            matchResult.SelectedCategoryId = fuzzyMatch.Id;
            matchResult.MatchConfidence = confidence;
            return matchResult;
        }

        // 4. No match - mark for creation
        matchResult.MatchType = CategoryMatchType.NoMatch;
        // A NoMatch result has no SelectedCategoryId and a MatchConfidence of 0, its defaults, and
        // CreateNew asks for a new category.
        matchResult.CreateNew = true;
        return matchResult;
    }

    private (
        ItemCategory? match,
        int confidence
    ) FindBestFuzzyMatch(string csvValue, List<ItemCategory> categories)
    {
        ItemCategory? bestMatch = null;
        var bestConfidence = 0;

        // Both strings are lowercased so the edit distance ignores case, in line with the earlier
        // stages.
        var csvLower = csvValue.ToLowerInvariant();

        foreach (var category in categories)
        {
            var categoryLower = category.Name.ToLowerInvariant();

            // Calculate Levenshtein distance
            var distance = StringSimilarity.LevenshteinDistance(
                csvLower,
                categoryLower
            );
            // Dividing by the longer length scales the distance to 0–100. Example: "colour"
            // against "color" with distance 1 gives (1 − 1/6) × 100 = 83.3, truncated to 83, which
            // passes the threshold of 80.
            var maxLength = Math.Max(csvLower.Length, categoryLower.Length);

            // Both names empty would divide by zero, so that pair is skipped.
            if (maxLength == 0)
                continue;

            // Convert distance to confidence percentage
            var confidence = (int)((1.0 - (double)distance / maxLength) * 100);

            // A strict greater-than keeps the earliest category on ties; if every score is 0,
            // bestMatch stays null.
            if (confidence > bestConfidence)
            {
                bestConfidence = confidence;
                bestMatch = category;
            }
        }

        // The confidence is returned even when below 80; the caller applies the threshold.
        return (bestMatch, bestConfidence);
    }

    // GET: Import/Delete/5
    [HttpGet]
    public async Task<IActionResult> Delete(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i =>
                i.Id == id && i.OrganizationId == user!.OrganizationId
            );

        if (importJob == null)
        {
            return NotFound();
        }

        return View(importJob);
    }

    // POST: Import/Delete/5
    [HttpPost, ActionName("Delete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteConfirmed(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        var importJob = await _context.ImportJobs.FirstOrDefaultAsync(i =>
            i.Id == id && i.OrganizationId == user!.OrganizationId
        );

        if (importJob == null)
        {
            return NotFound();
        }

        // Soft delete the import job and related data
        importJob.IsDeleted = true;
        // The row is kept and flagged, with the deletion time in UTC and the deleting user's name.
        importJob.DeletedAt = DateTime.UtcNow;
        importJob.DeletedBy = user.UserName;

        // Nothing else is changed here; only the import job row is updated.
        await _context.SaveChangesAsync();

        TempData["SuccessMessage"] = "Import job deleted successfully.";
        return RedirectToAction(nameof(Index));
    }
}
