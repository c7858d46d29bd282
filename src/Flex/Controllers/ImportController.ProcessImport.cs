/*
 * Runs a pending CSV import job for the current user's organization, turning each data row into an
 * item template inside one database transaction that is committed only after every row has been
 * attempted. Before the row loop it decodes the job's stored JSON settings (column mappings,
 * category columns and mappings, dual price, barcodes, duplicate resolution, template assignments
 * and split columns), resolves or creates Template Builders, and seeds builder properties and
 * options from split columns. Each row is then mapped to a name, description, category and
 * properties, matched against existing templates by name, and skipped, overwritten or created,
 * with categories, ancestors, barcodes and builder options attached. A failing row is counted and
 * its unsaved tracked changes are detached; a failure outside the row loop marks the job Failed.
 * Afterwards the job totals are saved, an optional import template is created, and a summary goes
 * to TempData before redirecting to Index.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers;

public partial class ImportController : Controller
{
    /// <summary>
    /// Processes import job id for the signed-in user's organization. duplicateResolutionJson, when
    /// given, replaces the resolution stored on the job and is read as an object with an optional
    /// "defaultAction" string and an optional "perItem" object keyed by zero-based data-row index.
    /// Every outcome ends in a redirect to Index with a TempData message, except a job missing from
    /// the user's organization, which returns NotFound.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ProcessImport(int id, string? duplicateResolutionJson)
    {
        // The user is dereferenced with the null-forgiving operator throughout, so the code relies
        // on the request being authenticated; the OrganizationId taken here scopes every later
        // query and every entity created.
        var user = await _userManager.GetUserAsync(User);

        // The vendor is included twice, once through the import template and once directly on the
        // job; the direct one feeds the log messages and VendorId is read later when a pending
        // import template is created. Filtering by OrganizationId means a job from another
        // organization gives the same NotFound as a missing id.
        var importJob = await _context.ImportJobs
            .Include(i => i.ImportTemplate)
                .ThenInclude(t => t!.Vendor)
            .Include(i => i.Vendor)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user!.OrganizationId);

        if (importJob == null)
            return NotFound();

        // Only Pending jobs run, so posting the same form twice, or posting for a job that is
        // Processing, Completed or Failed, does not import the rows again.
        if (importJob.Status != ImportStatus.Pending)
        {
            TempData["ErrorMessage"] = "This import has already been processed.";
            return RedirectToAction("Index");
        }

        try
        {
            // The Processing status and start time are saved before the transaction begins, so
            // they are committed at once and stay visible while the rows run, even if the
            // transaction is later rolled back.
            importJob.Status = ImportStatus.Processing;
            importJob.StartedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            // Every write from here to CommitAsync belongs to this transaction. Because the
            // variable is declared inside the try block, it is disposed without a commit when an
            // exception leaves the block, which rolls the work back before the catch below runs.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // The stored mappings are an object keyed by CSV column name. Each value must be an
            // object carrying both "propertyName" and "dataType"; any entry that is not an object
            // or lacks either key is dropped, so its column is never imported. A null propertyName
            // becomes "" and a null dataType becomes "Text".
            var columnMappings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(importJob.ColumnMappingJson);
            var mappings = new Dictionary<string, MappingInfo>();
            foreach (var columnMapping in columnMappings!)
            {
                if (columnMapping.Value.ValueKind == JsonValueKind.Object &&
                    columnMapping.Value.TryGetProperty("propertyName", out var propertyNameElement) &&
                    columnMapping.Value.TryGetProperty("dataType", out var dataTypeElement))
                {
                    mappings[columnMapping.Key] = new MappingInfo
                    {
                        PropertyName = propertyNameElement.GetString() ?? "",
                        DataType = dataTypeElement.GetString() ?? "Text"
                    };
                }
            }

            // Only the organization's own categories are loaded, excluding system categories and
            // those tied to a Template Builder, keyed by lower-cased name. This map is the lookup
            // for every category match below and grows as categories are created during the run,
            // so a category created for one row is reused by later rows.
            var existingCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user!.OrganizationId && !c.IsSystemCategory && c.TemplateBuilderId == null)
                .ToDictionaryAsync(c => c.Name.ToLower(), c => c);

            // categoryColumns lists the CSV columns whose cells name categories; categoryMappings
            // tells, per category name found in those cells, whether to skip it, create it or map
            // it to an existing category id. Either one stays empty when its JSON is blank, and
            // the empty map keeps the case-insensitive comparer.
            var categoryColumns = new List<string>();
            var categoryMappings = new Dictionary<string, CategoryMappingEntry>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson))
            {
                categoryColumns = JsonSerializer.Deserialize<List<string>>(importJob.CategoryColumnsJson) ?? new List<string>();
            }
            if (!string.IsNullOrWhiteSpace(importJob.CategoryMappingJson))
            {
                categoryMappings = JsonSerializer.Deserialize<Dictionary<string, CategoryMappingEntry>>(
                        importJob.CategoryMappingJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new Dictionary<string, CategoryMappingEntry>(StringComparer.OrdinalIgnoreCase);
            }

            // Dual pricing is on only when both column names end up non-null. The config must name
            // a precedenceColumn and list exactly two non-null columns; the other column is
            // whichever differs from the precedence one. Example: columns ["Retail","Sale"] with
            // precedence "Sale" gives other "Retail". Three columns, one column, or a missing
            // precedence leaves other null and disables the feature.
            string? dualPricePrecedenceColumn = null;
            string? dualPriceOtherColumn = null;
            if (!string.IsNullOrWhiteSpace(importJob.DualPriceConfigJson))
            {
                try
                {
                    var dualPriceConfig = JsonSerializer.Deserialize<JsonElement>(importJob.DualPriceConfigJson);
                    if (dualPriceConfig.TryGetProperty("precedenceColumn", out var precedenceElement))
                    {
                        dualPricePrecedenceColumn = precedenceElement.GetString();
                    }
                    if (dualPriceConfig.TryGetProperty("columns", out var columnsElement) && columnsElement.ValueKind == JsonValueKind.Array)
                    {
                        var dualPriceColumns = columnsElement.EnumerateArray()
                            .Select(c => c.GetString())
                            .Where(c => c != null)
                            .ToList();
                        if (dualPriceColumns.Count == 2 && dualPricePrecedenceColumn != null)
                        {
                            dualPriceOtherColumn = dualPriceColumns.FirstOrDefault(c => c != dualPricePrecedenceColumn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed config is only logged. If it fails after precedenceColumn was
                    // read, dualPriceOtherColumn is still null, so hasDualPrice stays false for
                    // every row.
                    _logger.LogWarning(ex, "Failed to parse dual price config");
                }
            }

            // Each entry names a CSV column and the barcode type its cells hold.
            // primaryBarcodeColumn marks which of those columns yields the primary barcode; it is
            // compared case-insensitively per row below.
            var barcodeColumns = new List<BarcodeColumnMapping>();
            if (!string.IsNullOrWhiteSpace(importJob.BarcodeColumnsJson))
            {
                barcodeColumns = JsonSerializer.Deserialize<List<BarcodeColumnMapping>>(
                        importJob.BarcodeColumnsJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new List<BarcodeColumnMapping>();
            }
            var primaryBarcodeColumn = importJob.PrimaryBarcodeColumn;

            // A resolution posted with this request replaces the stored one on the tracked job, so
            // it is persisted with the job at the next save and is what gets parsed below.
            if (!string.IsNullOrWhiteSpace(duplicateResolutionJson))
            {
                importJob.DuplicateResolutionJson = duplicateResolutionJson;
            }

            // Without any resolution JSON every duplicate is skipped. perItem keys that are not
            // integers are ignored, and a perItem value of JSON null falls back to the default
            // action. Example: {"defaultAction":"overwrite","perItem":{"0":"skip"}} skips a
            // duplicate in the first data row and overwrites all others.
            var defaultDuplicateAction = "skip";
            var perItemDuplicateActions = new Dictionary<int, string>();
            if (!string.IsNullOrWhiteSpace(importJob.DuplicateResolutionJson))
            {
                try
                {
                    var resolution = JsonSerializer.Deserialize<JsonElement>(importJob.DuplicateResolutionJson);
                    if (resolution.TryGetProperty("defaultAction", out var defaultActionElement))
                    {
                        defaultDuplicateAction = defaultActionElement.GetString() ?? "skip";
                    }
                    if (resolution.TryGetProperty("perItem", out var perItemElement) && perItemElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var perItem in perItemElement.EnumerateObject())
                        {
                            if (int.TryParse(perItem.Name, out var itemRowIndex))
                            {
                                perItemDuplicateActions[itemRowIndex] = perItem.Value.GetString() ?? defaultDuplicateAction;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed resolution is only logged; whatever was parsed before the
                    // failure stays, and the rest falls back to the skip default.
                    _logger.LogWarning(ex, "Failed to parse duplicate resolution config");
                }
            }

            // Blank lines are dropped and the first remaining line is treated as the header, so
            // data rows are lines[1] onward and every row loop below starts at index 1. Example:
            // "h\na\n\nb\n" gives three entries and two data rows.
            var lines = importJob.CsvContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var headers = GetCsvHeaders(importJob.CsvContent);
            Dictionary<string, Dictionary<string, string>>? transformedRows = null;

            // Transformations run only when the job has an import template with at least one of
            // the three transformation JSON fields set. In that case every data row is turned into
            // a header-to-cell dictionary up front; a row shorter than the header simply lacks the
            // trailing keys, and extra cells beyond the header are dropped.
            if (importJob.ImportTemplate != null)
            {
                if (!string.IsNullOrWhiteSpace(importJob.ImportTemplate.GlobalTransformationsJson) ||
                    !string.IsNullOrWhiteSpace(importJob.ImportTemplate.ItemOverridesJson) ||
                    !string.IsNullOrWhiteSpace(importJob.ImportTemplate.NameTransformationsJson))
                {
                    var csvRows = new List<Dictionary<string, string>>();
                    for (var i = 1; i < lines.Length; i++)
                    {
                        var lineValues = ParseCsvLine(lines[i]);
                        var csvRow = new Dictionary<string, string>();
                        for (var j = 0; j < Math.Min(headers.Count, lineValues.Count); j++)
                        {
                            csvRow[headers[j]] = lineValues[j];
                        }
                        csvRows.Add(csvRow);
                    }

                    // The service receives the template, all parsed rows, and a
                    // column-to-property-name map. The row loop looks its result up by the row's
                    // original Name cell, so rows sharing a name receive the same transformed row.
                    transformedRows = _transformationService.ApplyTransformations(
                        importJob.ImportTemplate,
                        csvRows,
                        mappings.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.PropertyName));
                }
            }

            // templateColumns picks the CSV columns whose values decide which Template Builder a
            // row belongs to; templateAssignments holds the chosen action per row key, and
            // resolvedTemplateBuilderIds receives the builder id each key finally maps to.
            var templateColumns = new List<string>();
            var templateAssignments = new Dictionary<string, TemplateAssignmentEntry>(StringComparer.OrdinalIgnoreCase);
            var resolvedTemplateBuilderIds = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
            {
                templateColumns = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson) ?? new List<string>();
            }

            // Computes the row key that links a row to a template assignment and a split config.
            // It returns null when no template columns are set, "__ALL__" when the single column
            // is the "__WHOLE_CSV__" sentinel, and otherwise the trimmed cells joined with "|".
            // Example: columns ["Color","Size"] and cells "Red","Large" give "Red|Large"; a column
            // missing from the header or row contributes "", and if every part is blank (such as
            // "|") the key is "__EMPTY__".
            string? BuildRowTemplateKey(List<string> rowValues)
            {
                if (!templateColumns.Any())
                    return null;

                if (templateColumns.Count == 1 && templateColumns[0] == "__WHOLE_CSV__")
                    return "__ALL__";

                var keyParts = new List<string>();
                foreach (var templateColumn in templateColumns)
                {
                    var columnIndex = headers.IndexOf(templateColumn);
                    keyParts.Add(columnIndex >= 0 && columnIndex < rowValues.Count ? rowValues[columnIndex].Trim() : "");
                }

                var rowKey = string.Join("|", keyParts);
                return string.IsNullOrWhiteSpace(rowKey.Replace("|", "")) ? "__EMPTY__" : rowKey;
            }

            if (!string.IsNullOrWhiteSpace(importJob.TemplateAssignmentJson))
            {
                templateAssignments = JsonSerializer.Deserialize<Dictionary<string, TemplateAssignmentEntry>>(
                        importJob.TemplateAssignmentJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new Dictionary<string, TemplateAssignmentEntry>(StringComparer.OrdinalIgnoreCase);

                // Assignments are applied in dictionary order. Only "create" with a non-blank name
                // and "existing" with an id are acted on; any other action leaves the key
                // unresolved, so rows with that key get no Template Builder.
                foreach (var assignment in templateAssignments)
                {
                    var entry = assignment.Value;
                    if (entry.Action == "create" && !string.IsNullOrWhiteSpace(entry.NewTemplateName))
                    {
                        // A builder with the requested name that already exists in the
                        // organization and is not deleted is reused, so running the same import
                        // twice does not create a second builder with that name.
                        var existingBuilder = await _context.TemplateBuilders
                            .FirstOrDefaultAsync(tb => tb.OrganizationId == user!.OrganizationId && !tb.IsDeleted && tb.Name == entry.NewTemplateName);

                        if (existingBuilder != null)
                        {
                            resolvedTemplateBuilderIds[assignment.Key] = existingBuilder.Id;
                            _logger.LogInformation($"Template Builder '{entry.NewTemplateName}' already exists (ID: {existingBuilder.Id}), reusing for import");
                        }
                        else
                        {
                            // Creating a builder takes three saves because each step needs an id
                            // generated by the previous one: the builder is saved to get its Id,
                            // the category referencing TemplateBuilderId is saved to get its Id,
                            // and then the builder's CategoryId is set back to that category.
                            var newBuilder = new TemplateBuilder
                            {
                                Name = entry.NewTemplateName,
                                OrganizationId = user!.OrganizationId,
                                CreatedAt = DateTime.UtcNow
                            };
                            _context.TemplateBuilders.Add(newBuilder);
                            await _context.SaveChangesAsync();

                            var builderCategory = new ItemCategory
                            {
                                Name = entry.NewTemplateName,
                                OrganizationId = user.OrganizationId,
                                IsSystemCategory = false,
                                TemplateBuilderId = newBuilder.Id
                            };
                            _context.ItemCategories.Add(builderCategory);
                            await _context.SaveChangesAsync();

                            newBuilder.CategoryId = builderCategory.Id;
                            await _context.SaveChangesAsync();

                            resolvedTemplateBuilderIds[assignment.Key] = newBuilder.Id;
                            _logger.LogInformation($"Created new Template Builder '{entry.NewTemplateName}' (ID: {newBuilder.Id}) with category (ID: {builderCategory.Id})");
                        }
                    }
                    else if (entry.Action == "existing" && entry.ExistingTemplateId.HasValue)
                    {
                        // An "existing" assignment is honoured only if the id belongs to a
                        // non-deleted builder in the user's organization; otherwise it is logged
                        // and the key stays unresolved.
                        var builderExists = await _context.TemplateBuilders
                            .AnyAsync(tb => tb.Id == entry.ExistingTemplateId.Value && tb.OrganizationId == user!.OrganizationId && !tb.IsDeleted);

                        if (builderExists)
                        {
                            resolvedTemplateBuilderIds[assignment.Key] = entry.ExistingTemplateId.Value;
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Import {ImportJobId}: ignoring Template Builder {TbId} assignment for '{Key}' — not found in organization {OrgId}",
                                importJob.Id, entry.ExistingTemplateId.Value, assignment.Key, user!.OrganizationId);
                        }
                    }
                }
            }

            // splitColumns lists CSV columns whose cells hold several values joined by a
            // delimiter; splitConfigs maps each such column to a per-template-key config with the
            // delimiter and segment list; splitPropertiesByTemplate records the builder property
            // chosen for each segment name under each template key.
            var splitColumns = new List<string>();
            var splitConfigs = new Dictionary<string, Dictionary<string, SplitColumnConfig>>(StringComparer.OrdinalIgnoreCase);
            var splitPropertiesByTemplate = new Dictionary<string, Dictionary<string, TemplateBuilderProperty>>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsJson))
            {
                splitColumns = JsonSerializer.Deserialize<List<string>>(importJob.SplitColumnsJson) ?? new List<string>();
            }

            // Split configs are read only when split columns are listed as well, and the pass
            // below prepares builder properties and options for every segment before any item rows
            // are imported.
            if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsConfigJson) && splitColumns.Any())
            {
                splitConfigs = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, SplitColumnConfig>>>(
                        importJob.SplitColumnsConfigJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new Dictionary<string, Dictionary<string, SplitColumnConfig>>(StringComparer.OrdinalIgnoreCase);

                foreach (var columnConfig in splitConfigs)
                {
                    foreach (var templateConfig in columnConfig.Value)
                    {
                        var templateKey = templateConfig.Key;
                        var config = templateConfig.Value;

                        // A template key without a resolved builder id is skipped here; its rows
                        // can still get split properties on their item templates in the row loop,
                        // but no builder property or option is prepared for them.
                        if (!resolvedTemplateBuilderIds.TryGetValue(templateKey, out var tbId) || !tbId.HasValue)
                            continue;

                        if (!splitPropertiesByTemplate.ContainsKey(templateKey))
                        {
                            splitPropertiesByTemplate[templateKey] = new Dictionary<string, TemplateBuilderProperty>(StringComparer.OrdinalIgnoreCase);
                        }

                        // The builder's non-deleted properties and their options are loaded once
                        // per column and key pair. maxDisplayOrder is -1 when the builder has
                        // none, so the first property created gets DisplayOrder 0.
                        var tbProperties = await _context.TemplateBuilderProperties
                            .Include(p => p.Options)
                            .Where(p => p.TemplateBuilderId == tbId.Value && !p.IsDeleted)
                            .ToListAsync();

                        var maxDisplayOrder = tbProperties.Any() ? tbProperties.Max(p => p.DisplayOrder) : -1;

                        for (var segmentIndex = 0; segmentIndex < config.Segments.Count; segmentIndex++)
                        {
                            var segment = config.Segments[segmentIndex];
                            int? existingPropId = null;
                            // ExistingPropertyMappings, when present, maps a segment index to the
                            // id of a builder property the segment should fill. An index missing
                            // from the map, or mapped to null, means no explicit target.
                            if (config.ExistingPropertyMappings != null &&
                                config.ExistingPropertyMappings.TryGetValue(segmentIndex, out var mappedPropId) &&
                                mappedPropId.HasValue)
                            {
                                existingPropId = mappedPropId.Value;
                            }

                            TemplateBuilderProperty? tbProperty;
                            if (existingPropId.HasValue)
                            {
                                // The explicit target is looked up only among this builder's
                                // loaded properties; an id belonging to another builder or to a
                                // deleted property is treated as missing and the code falls back
                                // to matching by name.
                                tbProperty = tbProperties.FirstOrDefault(p => p.Id == existingPropId.Value);
                                if (tbProperty == null)
                                {
                                    _logger.LogWarning($"Split config references non-existent TB property ID {existingPropId.Value}, creating new property '{segment.Name}' instead");
                                    existingPropId = null;
                                }
                            }
                            else
                            {
                                tbProperty = null;
                            }

                            if (tbProperty == null)
                            {
                                // Name matching is case-insensitive, so a segment named "size"
                                // reuses a property "Size". Only when nothing matches is a Text
                                // property created, saved at once so its Id exists for the options
                                // below, and appended to tbProperties so a later segment with the
                                // same name reuses it.
                                tbProperty = tbProperties.FirstOrDefault(p => p.PropertyName.Equals(segment.Name, StringComparison.OrdinalIgnoreCase));
                                if (tbProperty == null)
                                {
                                    maxDisplayOrder++;
                                    tbProperty = new TemplateBuilderProperty
                                    {
                                        TemplateBuilderId = tbId.Value,
                                        PropertyName = segment.Name,
                                        DataType = PropertyDataType.Text,
                                        DisplayOrder = maxDisplayOrder,
                                        CreatedAt = DateTime.UtcNow
                                    };
                                    _context.TemplateBuilderProperties.Add(tbProperty);
                                    await _context.SaveChangesAsync();
                                    tbProperties.Add(tbProperty);
                                    _logger.LogInformation($"Created TB property '{segment.Name}' on TB {tbId.Value} for split column '{columnConfig.Key}'");
                                }
                            }

                            // Collects, case-insensitively, every distinct non-blank value this
                            // segment takes across the rows that belong to this template key. When
                            // no template columns are set, BuildRowTemplateKey returns null and
                            // every row is scanned. Example: with delimiter "/" and cells "Red/L"
                            // and "red/M", segment 0 yields one value, the first seen.
                            var uniqueValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            for (var lineIndex = 1; lineIndex < lines.Length; lineIndex++)
                            {
                                var lineValues = ParseCsvLine(lines[lineIndex]);
                                var lineTemplateKey = BuildRowTemplateKey(lineValues);
                                if (lineTemplateKey != null && !lineTemplateKey.Equals(templateKey, StringComparison.OrdinalIgnoreCase))
                                    continue;

                                var splitColumnIndex = headers.IndexOf(columnConfig.Key);
                                if (splitColumnIndex >= 0 && splitColumnIndex < lineValues.Count)
                                {
                                    var rawSplitValue = lineValues[splitColumnIndex].Trim();
                                    if (!string.IsNullOrWhiteSpace(rawSplitValue))
                                    {
                                        // A row whose cell splits into too few parts simply
                                        // contributes nothing for this segment; the value is run
                                        // through ApplySplitProcessing before it is checked for
                                        // blankness.
                                        var splitParts = SplitByDelimiter(rawSplitValue, config.Delimiter);
                                        if (segmentIndex < splitParts.Count)
                                        {
                                            var processedValue = ApplySplitProcessing(splitParts[segmentIndex], segment);
                                            if (!string.IsNullOrWhiteSpace(processedValue))
                                            {
                                                uniqueValues.Add(processedValue);
                                            }
                                        }
                                    }
                                }
                            }

                            // New values become options in sorted order, numbered after the
                            // current highest option DisplayOrder (first option 0 when none
                            // exist). Values already present, compared case-insensitively, are not
                            // added again, and each new option is also put in the in-memory
                            // collection so the count logged below includes it.
                            var existingOptionValues = new HashSet<string>(tbProperty.Options.Select(o => o.Value), StringComparer.OrdinalIgnoreCase);
                            var maxOptionOrder = tbProperty.Options.Any() ? tbProperty.Options.Max(o => o.DisplayOrder) : -1;
                            foreach (var uniqueValue in uniqueValues.OrderBy(v => v))
                            {
                                if (!existingOptionValues.Contains(uniqueValue))
                                {
                                    maxOptionOrder++;
                                    var newOption = new TemplateBuilderPropertyOption
                                    {
                                        TemplateBuilderPropertyId = tbProperty.Id,
                                        Value = uniqueValue,
                                        DisplayOrder = maxOptionOrder,
                                        CreatedAt = DateTime.UtcNow
                                    };
                                    _context.Add(newOption);
                                    tbProperty.Options.Add(newOption);
                                    existingOptionValues.Add(uniqueValue);
                                }
                            }

                            // One save per segment writes all options added for it.
                            await _context.SaveChangesAsync();

                            splitPropertiesByTemplate[templateKey][segment.Name] = tbProperty;
                            _logger.LogInformation($"Split column '{columnConfig.Key}' segment '{segment.Name}' for TB '{templateKey}': {uniqueValues.Count} unique values, {tbProperty.Options.Count} total options");
                        }
                    }
                }
            }

            // Caches builder properties per builder id for the option-learning step at the end of
            // each row, so each builder is queried once per import; properties created there are
            // appended to the cached list so later rows find them.
            var templateBuilderPropertiesCache = new Dictionary<int, List<TemplateBuilderProperty>>();
            var successCount = 0;
            var updatedCount = 0;
            var createdCount = 0;
            var failedCount = 0;
            // totalRows counts data rows only, excluding the header line.
            var totalRows = lines.Length - 1;
            importJob.TotalRows = totalRows;

            for (var rowNumber = 1; rowNumber < lines.Length; rowNumber++)
            {
                try
                {
                    var values = ParseCsvLine(lines[rowNumber]);
                    Dictionary<string, string> rowData;

                    // With transformations, the row's own cells are first collected, then replaced
                    // wholesale by the transformed row found under the original Name cell. If no
                    // column maps to "Name", or the cell is empty, or no transformed row has that
                    // name, the untransformed cells are used.
                    if (transformedRows != null)
                    {
                        var originalRow = new Dictionary<string, string>();
                        for (var i = 0; i < Math.Min(headers.Count, values.Count); i++)
                        {
                            originalRow[headers[i]] = values[i];
                        }

                        var nameColumn = mappings.FirstOrDefault(x => x.Value.PropertyName.Equals("Name", StringComparison.OrdinalIgnoreCase)).Key;
                        var originalName = !string.IsNullOrEmpty(nameColumn) && originalRow.ContainsKey(nameColumn) ? originalRow[nameColumn] : "";

                        if (!string.IsNullOrEmpty(originalName) && transformedRows.TryGetValue(originalName, out var transformedRow))
                        {
                            rowData = transformedRow;
                        }
                        else
                        {
                            rowData = originalRow;
                        }
                    }
                    else
                    {
                        rowData = new Dictionary<string, string>();
                        for (var i = 0; i < Math.Min(headers.Count, values.Count); i++)
                        {
                            rowData[headers[i]] = values[i];
                        }
                    }

                    int? rowTemplateBuilderId = null;
                    // The row key is built from the raw cells, not from transformed data, so a
                    // transformation cannot move a row to a different Template Builder. A key
                    // without a resolved builder leaves the template unassigned.
                    var rowTemplateKey = BuildRowTemplateKey(values);
                    if (rowTemplateKey != null && resolvedTemplateBuilderIds.TryGetValue(rowTemplateKey, out var assignedBuilderId))
                    {
                        rowTemplateBuilderId = assignedBuilderId;
                    }

                    // The template starts with empty name and description; the mapped columns fill
                    // them below, and a row that ends up with a blank name is counted as failed
                    // before anything is written.
                    var template = new ItemTemplate
                    {
                        Name = "",
                        Description = "",
                        OrganizationId = user!.OrganizationId,
                        TemplateBuilderId = rowTemplateBuilderId,
                        ImportJobId = importJob.Id
                    };

                    var properties = new List<ItemTemplateProperty>();
                    string? categoryValue = null;
                    var barcodes = new List<(string BarcodeType, string BarcodeValue, bool IsPrimary)>();

                    // Only barcode columns with a non-blank cell produce a barcode; the value is
                    // trimmed, and it is primary when its column is the configured primary column.
                    // Several columns can each produce a barcode for the same row.
                    foreach (var barcodeColumn in barcodeColumns)
                    {
                        if (rowData.TryGetValue(barcodeColumn.CsvColumn, out var cellBarcode) && !string.IsNullOrWhiteSpace(cellBarcode))
                        {
                            var isPrimaryColumn = barcodeColumn.CsvColumn.Equals(primaryBarcodeColumn, StringComparison.OrdinalIgnoreCase);
                            barcodes.Add((barcodeColumn.BarcodeType, cellBarcode.Trim(), isPrimaryColumn));
                        }
                    }

                    string? resolvedPrice = null;
                    var hasDualPrice = dualPricePrecedenceColumn != null && dualPriceOtherColumn != null;
                    // The precedence price wins when it parses as a decimal greater than zero;
                    // otherwise the other column is used under the same test; otherwise the price
                    // is "0". Example: precedence "0" and other "12.50" resolve to "12.50"; "n/a"
                    // and "" resolve to "0".
                    if (hasDualPrice)
                    {
                        var precedenceValue = rowData.TryGetValue(dualPricePrecedenceColumn!, out var precedenceRaw) ? precedenceRaw?.Trim() : "";
                        var otherValue = rowData.TryGetValue(dualPriceOtherColumn!, out var otherRaw) ? otherRaw?.Trim() : "";

                        if (decimal.TryParse(precedenceValue, out var precedencePrice) && precedencePrice > 0)
                        {
                            resolvedPrice = precedenceValue;
                        }
                        else if (decimal.TryParse(otherValue, out var otherPrice) && otherPrice > 0)
                        {
                            resolvedPrice = otherValue;
                        }
                        else
                        {
                            resolvedPrice = "0";
                        }
                    }

                    // Each cell is routed by its column mapping; unmapped columns are ignored.
                    // Name, Description and Category set template fields or categoryValue, the
                    // three identifier names listed below are never stored as properties, and
                    // everything else becomes a property.
                    foreach (var (column, rawValue) in rowData)
                    {
                        var value = rawValue;
                        // The dual-price substitution applies only to columns mapped to "Unit
                        // Price". The other price column is dropped entirely, and the precedence
                        // column carries the resolved price, so the item gets a single Unit Price
                        // property.
                        if (hasDualPrice && mappings.TryGetValue(column, out var priceMapping) &&
                            priceMapping.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                        {
                            if (column.Equals(dualPriceOtherColumn, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (column.Equals(dualPricePrecedenceColumn, StringComparison.OrdinalIgnoreCase))
                            {
                                value = resolvedPrice ?? value;
                            }
                        }

                        if (mappings.ContainsKey(column))
                        {
                            var mapping = mappings[column];
                            if (mapping.PropertyName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            {
                                template.Name = value;
                            }
                            else if (mapping.PropertyName.Equals("Description", StringComparison.OrdinalIgnoreCase))
                            {
                                template.Description = value;
                            }
                            else if (mapping.PropertyName.Equals("Category", StringComparison.OrdinalIgnoreCase))
                            {
                                categoryValue = value;
                            }
                            else if (!mapping.PropertyName.Equals("Manufacturer UPC", StringComparison.OrdinalIgnoreCase) &&
                                     !mapping.PropertyName.Equals("Manufacturer SKU", StringComparison.OrdinalIgnoreCase) &&
                                     !mapping.PropertyName.Equals("Vendor Part Number", StringComparison.OrdinalIgnoreCase))
                            {
                                // ConvertValue turns the cell into text for the mapping's data
                                // type; a blank result adds no property. When two columns map to
                                // the same property name, only the first one encountered is kept.
                                var convertedValue = ConvertValue(value, mapping.DataType);
                                if (!string.IsNullOrWhiteSpace(convertedValue) &&
                                    !properties.Any(p => p.PropertyName.Equals(mapping.PropertyName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    properties.Add(new ItemTemplateProperty
                                    {
                                        PropertyName = mapping.PropertyName,
                                        PropertyValue = convertedValue,
                                        DataType = GetPropertyDataType(mapping.DataType)
                                    });
                                }
                            }
                        }
                    }

                    // Split properties are added after the mapped ones, so a mapped column with
                    // the same property name takes precedence. They need a config entry for this
                    // row's template key, which is built from the raw cells as above; a row with
                    // no key gets none.
                    if (splitColumns.Any() && splitConfigs.Any())
                    {
                        var splitTemplateKey = BuildRowTemplateKey(values);
                        if (splitTemplateKey != null)
                        {
                            foreach (var splitColumn in splitColumns)
                            {
                                if (splitConfigs.TryGetValue(splitColumn, out var columnConfigs) &&
                                    columnConfigs.TryGetValue(splitTemplateKey, out var splitConfig) &&
                                    rowData.TryGetValue(splitColumn, out var splitRaw) &&
                                    !string.IsNullOrWhiteSpace(splitRaw))
                                {
                                    var splitParts = SplitByDelimiter(splitRaw.Trim(), splitConfig.Delimiter);
                                    // Segments past the number of parts produced by the delimiter,
                                    // or parts past the number of segments, are ignored. Each
                                    // processed value is stored as a Text property named after its
                                    // segment.
                                    for (var partIndex = 0; partIndex < splitConfig.Segments.Count && partIndex < splitParts.Count; partIndex++)
                                    {
                                        var segment = splitConfig.Segments[partIndex];
                                        var segmentValue = ApplySplitProcessing(splitParts[partIndex], segment);
                                        if (!string.IsNullOrWhiteSpace(segmentValue) &&
                                            !properties.Any(p => p.PropertyName.Equals(segment.Name, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            properties.Add(new ItemTemplateProperty
                                            {
                                                PropertyName = segment.Name,
                                                PropertyValue = segmentValue,
                                                DataType = PropertyDataType.Text,
                                                IsOverwritten = false,
                                                IsLocalProperty = false
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A blank name fails the row before any database write for it. The continue
                    // skips the progress updates at the end of the loop body for this row.
                    if (string.IsNullOrWhiteSpace(template.Name))
                    {
                        failedCount++;
                        _logger.LogWarning($"Row {rowNumber}: Missing required 'Name' field");
                        continue;
                    }

                    // Duplicates are found by case-insensitive name within the organization. When
                    // the row has a builder, only templates of that builder count, so the same
                    // name under another builder or under none is not a duplicate; without a
                    // builder, a template with that name under any builder matches.
                    var nameLower = template.Name.ToLower();
                    ItemTemplate? existingTemplate;
                    if (rowTemplateBuilderId.HasValue)
                    {
                        existingTemplate = await _context.ItemTemplates
                            .Include(t => t.Properties)
                            .Include(t => t.Categories)
                            .FirstOrDefaultAsync(t => t.OrganizationId == user.OrganizationId &&
                                                      t.Name.ToLower() == nameLower &&
                                                      t.TemplateBuilderId == rowTemplateBuilderId.Value);
                    }
                    else
                    {
                        existingTemplate = await _context.ItemTemplates
                            .Include(t => t.Properties)
                            .Include(t => t.Categories)
                            .FirstOrDefaultAsync(t => t.OrganizationId == user.OrganizationId &&
                                                      t.Name.ToLower() == nameLower);
                    }

                    // Direct categories come first from the category columns. Each cell can hold
                    // several names, split by ParseCategoryValues, and a category is added to the
                    // list at most once per row.
                    var directCategories = new List<ItemCategory>();
                    if (categoryColumns.Any())
                    {
                        foreach (var categoryColumn in categoryColumns)
                        {
                            if (!rowData.TryGetValue(categoryColumn, out var categoryCell) || string.IsNullOrWhiteSpace(categoryCell))
                                continue;

                            foreach (var categoryName in ParseCategoryValues(categoryCell))
                            {
                                if (categoryMappings.TryGetValue(categoryName, out var mappingEntry))
                                {
                                    // A mapping entry either skips the name, creates a category
                                    // (named by the entry's CategoryName if set, else the cell
                                    // name), or points to an existing category id. A create reuses
                                    // any category already in existingCategories with that
                                    // lower-cased name, so the first row creates it and later rows
                                    // reuse it; only newly created ones get the entry's
                                    // ParentCategoryId.
                                    if (mappingEntry.Skip)
                                        continue;

                                    if (mappingEntry.CreateNew)
                                    {
                                        var newCategoryName = !string.IsNullOrWhiteSpace(mappingEntry.CategoryName)
                                            ? mappingEntry.CategoryName.Trim()
                                            : categoryName.Trim();
                                        var newCategoryKey = newCategoryName.ToLower();

                                        if (!existingCategories.TryGetValue(newCategoryKey, out var newCategory))
                                        {
                                            newCategory = new ItemCategory
                                            {
                                                Name = newCategoryName,
                                                Description = "Created during import from " + importJob.FileName,
                                                OrganizationId = user.OrganizationId,
                                                IsSystemCategory = false,
                                                ParentCategoryId = mappingEntry.ParentCategoryId
                                            };
                                            _context.ItemCategories.Add(newCategory);
                                            await _context.SaveChangesAsync();
                                            existingCategories[newCategoryKey] = newCategory;
                                            _logger.LogInformation($"Created new category '{newCategoryName}' during import (parent: {mappingEntry.ParentCategoryId})");
                                        }

                                        if (!directCategories.Any(c => c.Id == newCategory.Id))
                                        {
                                            directCategories.Add(newCategory);
                                        }
                                    }
                                    else if (mappingEntry.CategoryId.HasValue)
                                    {
                                        // A mapped id is accepted only if it is one of the loaded
                                        // organization categories or one created during this run;
                                        // an id for a system or builder category, or one from
                                        // another organization, is ignored.
                                        var mappedCategory = existingCategories.Values.FirstOrDefault(c => c.Id == mappingEntry.CategoryId.Value);
                                        if (mappedCategory != null && !directCategories.Any(c => c.Id == mappedCategory.Id))
                                        {
                                            directCategories.Add(mappedCategory);
                                        }
                                    }
                                }
                                else
                                {
                                    // Names without a mapping entry are matched by trimmed,
                                    // lower-cased name and never create a category; an unknown
                                    // name is silently ignored.
                                    var lookupKey = categoryName.Trim().ToLower();
                                    if (existingCategories.TryGetValue(lookupKey, out var existingCategory) &&
                                        !directCategories.Any(c => c.Id == existingCategory.Id))
                                    {
                                        directCategories.Add(existingCategory);
                                    }
                                }
                            }
                        }
                    }

                    // The column mapped to "Category" is only a fallback, used when the category
                    // columns yielded nothing. Unlike unmapped names from category columns, an
                    // unknown fallback name creates a new top-level category, which later rows
                    // then reuse.
                    if (!string.IsNullOrWhiteSpace(categoryValue) && !directCategories.Any())
                    {
                        var fallbackKey = categoryValue.Trim().ToLower();
                        if (existingCategories.TryGetValue(fallbackKey, out var fallbackCategory))
                        {
                            directCategories.Add(fallbackCategory);
                        }
                        else
                        {
                            var createdCategory = new ItemCategory
                            {
                                Name = categoryValue.Trim(),
                                Description = "Created during import from " + importJob.FileName,
                                OrganizationId = user.OrganizationId,
                                IsSystemCategory = false
                            };
                            _context.ItemCategories.Add(createdCategory);
                            await _context.SaveChangesAsync();
                            existingCategories[fallbackKey] = createdCategory;
                            directCategories.Add(createdCategory);
                            _logger.LogInformation("Created new category '" + categoryValue + "' during import");
                        }
                    }

                    // allCategories is the full assignment set: the direct categories plus all
                    // their ancestors from the propagation service, plus the builder's own
                    // category, each without duplicates. Example: a direct category whose parent
                    // and grandparent exist yields three entries before the builder category.
                    var allCategories = new List<ItemCategory>(directCategories);
                    if (directCategories.Any())
                    {
                        var ancestorIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(directCategories.Select(c => c.Id).ToList());
                        if (ancestorIds.Any())
                        {
                            var ancestors = await _context.ItemCategories
                                .Where(c => ancestorIds.Contains(c.Id))
                                .ToListAsync();

                            foreach (var ancestor in ancestors)
                            {
                                if (!allCategories.Any(c => c.Id == ancestor.Id))
                                {
                                    allCategories.Add(ancestor);
                                }
                            }
                        }
                    }

                    if (rowTemplateBuilderId.HasValue)
                    {
                        // The builder's category is looked up by TemplateBuilderId, so a builder
                        // created during this run is found through the category saved together
                        // with it.
                        var tbCategory = await _context.ItemCategories
                            .FirstOrDefaultAsync(c => c.TemplateBuilderId == rowTemplateBuilderId.Value && c.OrganizationId == user.OrganizationId);
                        if (tbCategory != null && !allCategories.Any(c => c.Id == tbCategory.Id))
                        {
                            allCategories.Add(tbCategory);
                        }
                    }

                    // The template's primary CategoryId is set only when a builder category is in
                    // the set; otherwise it stays unset, and on overwrite below that unset value
                    // replaces the existing template's CategoryId.
                    if (rowTemplateBuilderId.HasValue)
                    {
                        var builderCategory = allCategories.FirstOrDefault(c => c.TemplateBuilderId == rowTemplateBuilderId);
                        if (builderCategory != null)
                        {
                            template.CategoryId = builderCategory.Id;
                        }
                    }

                    if (existingTemplate != null)
                    {
                        // perItem keys are zero-based data-row indexes, while rowNumber counts
                        // from 1 after the header, so the first data row is key "0". A skipped
                        // duplicate counts as a success but adds nothing to created or updated
                        // counts, and its continue bypasses the progress updates below.
                        var duplicateRowIndex = rowNumber - 1;
                        var duplicateAction = perItemDuplicateActions.TryGetValue(duplicateRowIndex, out var itemAction)
                            ? itemAction
                            : defaultDuplicateAction;

                        if (duplicateAction == "skip")
                        {
                            _logger.LogInformation($"Row {rowNumber}: Skipping duplicate '{template.Name}' (user chose skip)");
                            successCount++;
                            continue;
                        }

                        // "create" turns the duplicate into a new template by dropping the match,
                        // so the creation branch below runs. Any action other than "skip" and
                        // "create" falls through to overwriting the existing template.
                        if (duplicateAction == "create")
                        {
                            _logger.LogInformation($"Row {rowNumber}: Creating duplicate '{template.Name}' (user chose create duplicate)");
                            existingTemplate = null;
                        }

                        if (existingTemplate != null)
                        {
                            // Overwriting replaces the item's properties entirely: every old
                            // property row is removed and this row's properties are attached, so
                            // properties absent from the new row are lost. Description,
                            // CategoryId, import job and the full category set are replaced as
                            // well.
                            foreach (var oldProperty in existingTemplate.Properties.ToList())
                            {
                                _context.ItemTemplateProperties.Remove(oldProperty);
                            }
                            existingTemplate.Properties.Clear();

                            foreach (var newProperty in properties)
                            {
                                newProperty.ItemTemplateId = existingTemplate.Id;
                                _context.ItemTemplateProperties.Add(newProperty);
                            }

                            existingTemplate.Description = template.Description;
                            existingTemplate.CategoryId = template.CategoryId;
                            // A builder is attached only when the existing template has none; a
                            // template already on one builder is never moved to another by import.
                            if (rowTemplateBuilderId.HasValue && !existingTemplate.TemplateBuilderId.HasValue)
                            {
                                existingTemplate.TemplateBuilderId = rowTemplateBuilderId;
                            }
                            existingTemplate.ImportJobId = importJob.Id;

                            existingTemplate.Categories.Clear();
                            foreach (var assignedCategory in allCategories)
                            {
                                existingTemplate.Categories.Add(assignedCategory);
                            }

                            // DirectCategoryIds is written only for builder-linked templates and
                            // holds all assigned category ids as a JSON array, ancestors and the
                            // builder category included. Example: ids 5 and 2 give "[5,2]"; an
                            // empty set gives null.
                            if (existingTemplate.TemplateBuilderId.HasValue)
                            {
                                var categoryIds = allCategories.Select(c => c.Id).ToList();
                                existingTemplate.DirectCategoryIds = categoryIds.Any() ? JsonSerializer.Serialize(categoryIds) : null;
                            }

                            // A barcode is added only if this template does not already have the
                            // same value; an existing one is only promoted when this column is
                            // primary and it is not primary yet. Each barcode failure is logged
                            // and leaves the rest of the row intact.
                            foreach (var (barcodeType, barcodeValue, isPrimary) in barcodes)
                            {
                                try
                                {
                                    var existingBarcode = await _context.ItemTemplateBarcodes
                                        .FirstOrDefaultAsync(b => b.ItemTemplateId == existingTemplate.Id &&
                                                                  b.BarcodeValue == barcodeValue &&
                                                                  b.OrganizationId == user.OrganizationId);

                                    if (existingBarcode == null)
                                    {
                                        await _templateBarcodeService.AddBarcodeAsync(existingTemplate.Id, barcodeValue, barcodeType, isPrimary, user.OrganizationId);
                                    }
                                    else if (isPrimary && !existingBarcode.IsPrimary)
                                    {
                                        await _templateBarcodeService.SetPrimaryBarcodeAsync(existingBarcode.Id, existingTemplate.Id, user.OrganizationId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "Failed to add/update barcode '{BarcodeValue}' for template '{TemplateName}'", barcodeValue, existingTemplate.Name);
                                }
                            }

                            await _context.SaveChangesAsync();
                            _logger.LogInformation($"Overwrote existing template '{existingTemplate.Name}' for vendor '{importJob.Vendor?.Name ?? "No Vendor"}'");
                            updatedCount++;
                        }
                    }

                    // A new template is saved first so it has an Id, which its properties need
                    // before they are added. Barcodes are added after that for the same reason; a
                    // failing barcode is logged and does not fail the row.
                    if (existingTemplate == null)
                    {
                        _context.ItemTemplates.Add(template);
                        await _context.SaveChangesAsync();

                        foreach (var newProperty in properties)
                        {
                            newProperty.ItemTemplateId = template.Id;
                            _context.ItemTemplateProperties.Add(newProperty);
                        }

                        foreach (var assignedCategory in allCategories)
                        {
                            template.Categories.Add(assignedCategory);
                        }

                        if (template.TemplateBuilderId.HasValue)
                        {
                            var categoryIds = allCategories.Select(c => c.Id).ToList();
                            template.DirectCategoryIds = categoryIds.Any() ? JsonSerializer.Serialize(categoryIds) : null;
                        }

                        foreach (var (barcodeType, barcodeValue, isPrimary) in barcodes)
                        {
                            try
                            {
                                await _templateBarcodeService.AddBarcodeAsync(template.Id, barcodeValue, barcodeType, isPrimary, user.OrganizationId);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to add barcode '{BarcodeValue}' of type '{BarcodeType}' to template '{TemplateName}'", barcodeValue, barcodeType, template.Name);
                            }
                        }

                        await _context.SaveChangesAsync();
                        _logger.LogInformation($"Created new template '{template.Name}' for vendor '{importJob.Vendor?.Name ?? "No Vendor"}'");
                        createdCount++;
                    }

                    // After the item is saved, each non-blank property value is taught to the
                    // row's builder: a missing property is created (saved immediately so its Id
                    // exists) with the item property's data type and the next DisplayOrder, and a
                    // value not yet among its options, compared case-insensitively, becomes a new
                    // option.
                    if (rowTemplateBuilderId.HasValue && properties.Any())
                    {
                        if (!templateBuilderPropertiesCache.TryGetValue(rowTemplateBuilderId.Value, out var builderProperties))
                        {
                            builderProperties = await _context.TemplateBuilderProperties
                                .Include(p => p.Options)
                                .Where(p => p.TemplateBuilderId == rowTemplateBuilderId.Value && !p.IsDeleted)
                                .ToListAsync();
                            templateBuilderPropertiesCache[rowTemplateBuilderId.Value] = builderProperties;
                        }

                        foreach (var itemProperty in properties)
                        {
                            if (string.IsNullOrWhiteSpace(itemProperty.PropertyValue))
                                continue;

                            var builderProperty = builderProperties.FirstOrDefault(p => p.PropertyName.Equals(itemProperty.PropertyName, StringComparison.OrdinalIgnoreCase));
                            if (builderProperty == null)
                            {
                                var maxPropertyOrder = builderProperties.Any() ? builderProperties.Max(p => p.DisplayOrder) : -1;
                                builderProperty = new TemplateBuilderProperty
                                {
                                    TemplateBuilderId = rowTemplateBuilderId.Value,
                                    PropertyName = itemProperty.PropertyName,
                                    DataType = itemProperty.DataType,
                                    DisplayOrder = maxPropertyOrder + 1,
                                    CreatedAt = DateTime.UtcNow
                                };
                                _context.TemplateBuilderProperties.Add(builderProperty);
                                await _context.SaveChangesAsync();
                                builderProperties.Add(builderProperty);
                            }

                            if (!builderProperty.Options.Any(o => string.Equals(o.Value, itemProperty.PropertyValue, StringComparison.OrdinalIgnoreCase)))
                            {
                                var maxOptionOrder = builderProperty.Options.Any() ? builderProperty.Options.Max(o => o.DisplayOrder) : -1;
                                var newOption = new TemplateBuilderPropertyOption
                                {
                                    TemplateBuilderPropertyId = builderProperty.Id,
                                    Value = itemProperty.PropertyValue,
                                    DisplayOrder = maxOptionOrder + 1,
                                    CreatedAt = DateTime.UtcNow
                                };
                                // New options here are only tracked, not saved; they are written
                                // by the periodic save, by a later row's save, or by the final
                                // save after the loop. Adding them to the cached collection stops
                                // later rows from adding the same value twice.
                                _context.Add(newOption);
                                builderProperty.Options.Add(newOption);
                            }
                        }
                    }

                    successCount++;
                }
                catch (Exception ex)
                {
                    // A failing row is counted and logged, then every tracked entity other than
                    // the job that has unsaved changes is detached, so the next save does not
                    // write this row's partial work. Changes already saved earlier in the row
                    // remain in the transaction.
                    failedCount++;
                    _logger.LogError(ex, $"Error processing row {rowNumber}");
                    foreach (var pendingEntry in _context.ChangeTracker.Entries()
                        .Where(e => e.Entity != importJob && e.State != EntityState.Unchanged && e.State != EntityState.Detached)
                        .ToList())
                    {
                        pendingEntry.State = EntityState.Detached;
                    }
                }

                // Progress is copied to the job after each row that reaches this point. Rows
                // ending in continue skip it, and the final assignments after the loop overwrite
                // these values anyway.
                importJob.ProcessedRows = rowNumber;
                importJob.SuccessfulRows = successCount;
                importJob.FailedRows = failedCount;

                // The job is saved every ten rows (rows 10, 20, 30 and so on), which also flushes
                // any pending builder options. Since the transaction is still open, these saves
                // are not committed until CommitAsync.
                if (rowNumber % 10 == 0)
                {
                    await _context.SaveChangesAsync();
                }
            }

            // Completed means no row failed; any failure, even when every row failed, gives
            // PartiallyCompleted. An empty CSV with no data rows is Completed with zero counts.
            importJob.Status = failedCount == 0 ? ImportStatus.Completed : ImportStatus.PartiallyCompleted;
            importJob.CompletedAt = DateTime.UtcNow;
            importJob.ProcessedRows = totalRows;
            importJob.SuccessfulRows = successCount;
            importJob.FailedRows = failedCount;
            await _context.SaveChangesAsync();

            var importTemplateCreated = false;
            // When the user asked to save the mappings as a reusable import template, it is
            // created after the rows, inside the same transaction. Any error in this block is only
            // logged, so the import itself still commits.
            if (!string.IsNullOrEmpty(importJob.PendingTemplateName))
            {
                try
                {
                    var templateName = importJob.PendingTemplateName;
                    var orgId = user!.OrganizationId;

                    // Names must be unique only among active import templates of the organization;
                    // on a clash the import still succeeds and the user gets a warning instead.
                    var nameExists = await _context.ImportTemplates
                        .AnyAsync(t => t.OrganizationId == orgId && t.Name == templateName && t.IsActive);

                    if (nameExists)
                    {
                        _logger.LogWarning($"Duplicate import template name '{templateName}' attempted for organization {orgId}");
                        TempData["WarningMessage"] = "Import successful, but template '" + templateName + "' was not created because a template with that name already exists.";
                    }
                    else
                    {
                        // VendorId is read with a null-forgiving Value, so a job without a vendor
                        // throws here, and the catch below logs it without creating the template.
                        var importTemplate = new ImportTemplate
                        {
                            Name = templateName,
                            VendorId = importJob.VendorId!.Value,
                            ColumnMappingJson = importJob.ColumnMappingJson,
                            DefaultCategoryId = null,
                            CreatedBy = user.UserName,
                            OrganizationId = orgId,
                            IsActive = true
                        };

                        // Transformations come from TempData keyed by job id; each of the three
                        // groups is stored on the template only when non-empty, so absent groups
                        // leave the matching JSON fields null.
                        var transformationsJson = TempData[$"Transformations_{importJob.Id}"] as string;
                        if (!string.IsNullOrEmpty(transformationsJson))
                        {
                            var transformations = JsonSerializer.Deserialize<ImportTransformations>(transformationsJson)!;
                            if (transformations.GlobalTransformations.Any())
                            {
                                importTemplate.GlobalTransformationsJson = JsonSerializer.Serialize(transformations.GlobalTransformations);
                            }
                            if (transformations.ItemOverrides.Any())
                            {
                                importTemplate.ItemOverridesJson = JsonSerializer.Serialize(transformations.ItemOverrides);
                            }
                            if (transformations.NameTransformations.Any())
                            {
                                importTemplate.NameTransformationsJson = JsonSerializer.Serialize(transformations.NameTransformations);
                            }
                        }

                        _context.ImportTemplates.Add(importTemplate);
                        await _context.SaveChangesAsync();

                        // The job is linked to the new template and its pending name cleared, so
                        // this block does not run for the job again.
                        importJob.ImportTemplateId = importTemplate.Id;
                        importJob.PendingTemplateName = null;
                        await _context.SaveChangesAsync();

                        importTemplateCreated = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error creating import template after successful import");
                }
            }

            // Commit happens only after all rows and the optional import template; every save
            // since BeginTransactionAsync becomes visible together here.
            await transaction.CommitAsync();

            // The summary counts created and updated items, adding failures only when there were
            // any. Example: 3 created, 2 updated, 1 failed gives "Import completed: 3 items
            // created, 2 items updated, 1 failed."; skipped duplicates are not mentioned.
            var message = $"Import completed: {createdCount} items created, {updatedCount} items updated";
            if (failedCount > 0)
            {
                message += $", {failedCount} failed";
            }
            message += ".";
            if (importTemplateCreated)
            {
                message += " Import template was also created successfully.";
            }

            TempData["SuccessMessage"] = message;
            return RedirectToAction("Index");
        }
        catch (Exception ex)
        {
            // By the time this runs, the transaction has been disposed without a commit. Pending
            // changes on entities other than the job are detached so the following save writes
            // only the Failed status and completion time.
            _logger.LogError(ex, "Error processing import");
            foreach (var pendingEntry in _context.ChangeTracker.Entries()
                .Where(e => e.Entity != importJob && e.State != EntityState.Unchanged && e.State != EntityState.Detached)
                .ToList())
            {
                pendingEntry.State = EntityState.Detached;
            }
            importJob.Status = ImportStatus.Failed;
            importJob.CompletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            TempData["ErrorMessage"] = "An error occurred while processing the import.";
            return RedirectToAction("Index");
        }
    }
}
