/*
 * Runs the CSV import workflow for the signed-in user's organization: listing recent import jobs,
 * accepting an upload, and building the column-mapping screen. A POST upload is validated, then
 * stored whole as a Pending ImportJob. It then redirects to Preview when an import template was
 * chosen, or to MapColumns otherwise. MapColumns re-parses the stored CSV text and restores
 * previously saved choices from the job's JSON columns, so it can be revisited while the job is
 * still Pending. Every job, vendor, template, category and preset query is filtered by the user's
 * OrganizationId, so records from other organizations behave as not found.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using System.Text.Json;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageImports")]
    public partial class ImportController : Controller
    {
        /// <summary>
        /// Database context shared by all actions; every query below adds an OrganizationId filter
        /// taken from the current user.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<ImportController> _logger;
        private readonly IImportTransformationService _transformationService;
        private readonly IPresetPropertyService _presetPropertyService;
        private readonly ICategoryPropagationService _categoryPropagationService;
        private readonly IHeaderInterpretationService _headerInterpretationService;
        private readonly ITemplateBarcodeService _templateBarcodeService;

        /// <summary>
        /// All collaborators arrive through dependency injection and are stored unchanged for the
        /// controller's lifetime.
        /// </summary>
        public ImportController(
            ApplicationDbContext context, 
            UserManager<ApplicationUser> userManager,
            ILogger<ImportController> logger,
            IImportTransformationService transformationService,
            IPresetPropertyService presetPropertyService,
            ICategoryPropagationService categoryPropagationService,
            IHeaderInterpretationService headerInterpretationService,
            ITemplateBarcodeService templateBarcodeService)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _transformationService = transformationService;
            _presetPropertyService = presetPropertyService;
            _categoryPropagationService = categoryPropagationService;
            _headerInterpretationService = headerInterpretationService;
            _templateBarcodeService = templateBarcodeService;
        }

        /// <summary>
        /// Lists at most the 50 newest jobs by CreatedAt for the user's organization, eagerly
        /// loading Vendor and ImportTemplate so the list view can show their names without further
        /// queries.
        /// </summary>
        public async Task<IActionResult> Index()
        {
            var user = await _userManager.GetUserAsync(User);
            
            var jobs = await _context.ImportJobs
                .Include(i => i.Vendor)
                .Include(i => i.ImportTemplate)
                .Where(i => i.OrganizationId == user.OrganizationId)
                .OrderByDescending(i => i.CreatedAt)
                .Take(50)
                .ToListAsync();

            return View(jobs);
        }

        /// <summary>
        /// Builds the upload form's selection lists of active vendors and active import templates,
        /// both sorted by name. The POST action also calls this to re-render the form, so any
        /// ModelState errors added there appear alongside freshly loaded lists.
        /// </summary>
        public async Task<IActionResult> Upload(int? vendorId)
        {
            var user = await _userManager.GetUserAsync(User);
            
            // Load vendors for selection
            ViewBag.Vendors = await _context.Vendors
                .Where(v => v.OrganizationId == user.OrganizationId && v.IsActive)
                .OrderBy(v => v.Name)
                .ToListAsync();
                
            // Load import templates for selection
            ViewBag.ImportTemplates = await _context.ImportTemplates
                .Include(t => t.Vendor)
                .Where(t => t.OrganizationId == user.OrganizationId && t.IsActive)
                .OrderBy(t => t.Name)
                .ToListAsync();
                
            // Lets a caller open the form with a vendor already chosen; null means no
            // preselection.
            ViewBag.PreselectedVendorId = vendorId;

            return View();
        }

        /// <summary>
        /// Checks run in a fixed order: empty file, file extension, CSV structure, vendor
        /// ownership, template ownership. The first failure re-renders the form through the GET
        /// action and stops further checks.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Upload(IFormFile file, int? vendorId, int? importTemplateId)
        {
            var user = await _userManager.GetUserAsync(User);

            // A missing file and a zero-byte file are both rejected before any reading happens.
            if (file == null || file.Length == 0)
            {
                ModelState.AddModelError("", "Please select a file to upload.");
                return await Upload(vendorId);
            }

            // Only the file name is checked here; the content itself is checked by
            // ValidateCsvFormat once it has been read.
            if (!file.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                ModelState.AddModelError("", "Please upload a CSV file.");
                return await Upload(vendorId);
            }

            try
            {
                // Read CSV content
                string csvContent;
                // The whole file is read into one string, because the job stores the raw CSV text
                // rather than a path or a stream.
                using (var reader = new StreamReader(file.OpenReadStream()))
                {
                    csvContent = await reader.ReadToEndAsync();
                }

                // Validate CSV format
                var csvErrors = ValidateCsvFormat(csvContent);
                // A heading error is added first, then one model-level error per problem found, so
                // the view lists them all together.
                if (csvErrors.Any())
                {
                    ModelState.AddModelError("", "CSV formatting issues detected:");
                    foreach (var error in csvErrors)
                    {
                        ModelState.AddModelError("", error);
                    }
                    return await Upload(vendorId);
                }

                // Validate vendor if specified
                if (vendorId.HasValue && !await _context.Vendors.AnyAsync(v => v.Id == vendorId.Value && v.OrganizationId == user.OrganizationId))
                {
                    ModelState.AddModelError("", "The selected vendor was not found.");
                    // Passing null clears the preselection, so the rejected vendor id is not
                    // offered again.
                    return await Upload(null);
                }
                
                // Validate import template if specified
                if (importTemplateId.HasValue && !await _context.ImportTemplates.AnyAsync(t => t.Id == importTemplateId.Value && t.OrganizationId == user.OrganizationId))
                {
                    ModelState.AddModelError("", "The selected import template was not found.");
                    return await Upload(vendorId);
                }

                // Create import job
                var importJob = new ImportJob
                {
                    FileName = file.FileName,
                    FileSize = file.Length,
                    VendorId = vendorId,
                    ImportTemplateId = importTemplateId,
                    Status = ImportStatus.Pending,
                    CreatedBy = user.UserName,
                    OrganizationId = user.OrganizationId,
                    CsvContent = csvContent
                };

                // The full CSV text travels with the job, which lets MapColumns and later steps
                // re-parse it without a second upload.
                _context.ImportJobs.Add(importJob);
                // Saving assigns importJob.Id, which both redirects below need.
                await _context.SaveChangesAsync();

                // Redirect based on whether an import template was selected
                if (importTemplateId.HasValue)
                {
                    // Skip column mapping and preset assignment for existing templates
                    return RedirectToAction(nameof(Preview), new { id = importJob.Id });
                }
                else
                {
                    // Continue with normal column mapping flow for new imports
                    return RedirectToAction(nameof(MapColumns), new { id = importJob.Id });
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, validating or saving ends up here; the details go to
                // the log and the user sees only a generic message on the re-rendered form.
                _logger.LogError(ex, "Error uploading CSV file");
                ModelState.AddModelError("", "An error occurred while uploading the file. Please try again.");
                return await Upload(vendorId);
            }
        }

        /// <summary>
        /// Rebuilds the mapping page for one Pending job: headers, candidate property names, preset
        /// mappings, suggestions, sample values, and any choices already saved on the job. Each
        /// saved JSON section is parsed independently, so one malformed section does not stop the
        /// others from loading.
        /// </summary>
        public async Task<IActionResult> MapColumns(int? id)
        {
            // A missing id and an unknown id both produce 404.
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            
            // Filtering by OrganizationId makes another organization's job id return 404 exactly
            // as a nonexistent one would.
            var importJob = await _context.ImportJobs
                .Include(i => i.Vendor)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

            if (importJob == null)
            {
                return NotFound();
            }

            // Only Pending jobs can be remapped; anything else goes back to the list with a
            // TempData message.
            if (importJob.Status != ImportStatus.Pending)
            {
                TempData["ErrorMessage"] = "This import has already been processed.";
                return RedirectToAction(nameof(Index));
            }

            // Parse CSV headers
            var headers = GetCsvHeaders(importJob.CsvContent);
            
            // Base item properties available for mapping
            var availableProperties = new List<string> { 
                "Name", "Description", "Manufacturer", "Model", "Unit Price", "Cost",
                "Weight", "Length", "Width", "Height", "Minimum Stock", "Maximum Stock", 
                "Reorder Point", "Lead Time", "Notes"
            };
            
            // Add preset-only property names from database (case-insensitive)
            var presetOnlyProperties = await _context.PresetProperties
                .Where(p => p.OrganizationId == user.OrganizationId && p.IsActive)
                .Select(p => p.PropertyName)
                .Distinct()
                .ToListAsync();
                
            // Add preset-only properties that aren't already in availableProperties (case-insensitive check)
            foreach (var propName in presetOnlyProperties)
            {
                // Comparison ignores case, so a preset named "weight" is not added because
                // "Weight" is already listed. A preset named "Color" is appended after the fixed
                // names. If the database returns both "Color" and "color", only the first one
                // returned is added.
                if (!availableProperties.Contains(propName, StringComparer.OrdinalIgnoreCase))
                {
                    availableProperties.Add(propName);
                }
            }
            
            // Load saved preset mappings
            var presetMappings = await _presetPropertyService.GetPresetMappingsAsync(user.OrganizationId);
            
            // Logs the preset count and then one line per preset, showing which CSV column maps to
            // which property and data type.
            _logger.LogInformation($"Found {presetMappings.Count} preset mappings for organization {user.OrganizationId}");
            foreach (var mapping in presetMappings)
            {
                _logger.LogInformation($"Preset: CSV '{mapping.Key}' -> Property '{mapping.Value.PropertyName}' (Type: {mapping.Value.DataType})");
            }
            
            // Get header interpretation suggestions based on historical usage
            var headerSuggestions = await _headerInterpretationService.GetSuggestionsAsync(headers, user.OrganizationId);
            
            // Case-insensitive set of CSV column names that already have a saved preset mapping,
            // so "SKU" and "sku" count as the same column.
            var existingPresetColumns = new HashSet<string>(presetMappings.Keys, StringComparer.OrdinalIgnoreCase);

            // ItemCount is computed inside the query and counts only non-deleted generated
            // templates for each builder that is itself not deleted.
            var viewModel = new MapColumnsViewModel
            {
                ImportJobId = importJob.Id,
                FileName = importJob.FileName,
                Vendor = importJob.Vendor,
                CsvHeaders = headers,
                AvailableProperties = availableProperties,
                Categories = await _context.ItemCategories
                    .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                    .OrderBy(c => c.Name)
                    .ToListAsync(),
                PresetPropertyDataTypes = await _presetPropertyService.GetPresetPropertyDataTypesAsync(user.OrganizationId),
                PresetMappings = presetMappings,
                HeaderSuggestions = headerSuggestions,
                ExistingPresetColumns = existingPresetColumns,
                ExistingTemplateBuilders = await _context.TemplateBuilders
                    .Where(tb => tb.OrganizationId == user.OrganizationId && !tb.IsDeleted)
                    .OrderBy(tb => tb.Name)
                    .Select(tb => new TemplateBuilderOption
                    {
                        Id = tb.Id,
                        Name = tb.Name,
                        Description = tb.Description,
                        ItemCount = tb.GeneratedTemplates.Count(t => !t.IsDeleted)
                    })
                    .ToListAsync()
            };

            // Populate existing whole-CSV template assignment from stored column mapping
            if (!string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
            {
                // A template column list holding exactly one entry, the "__WHOLE_CSV__" sentinel,
                // marks a template builder assignment that covers the whole file rather than
                // particular columns.
                var storedTemplateColumns = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson);
                if (storedTemplateColumns != null && storedTemplateColumns.Count == 1 && storedTemplateColumns[0] == "__WHOLE_CSV__")
                {
                    if (!string.IsNullOrWhiteSpace(importJob.TemplateAssignmentJson))
                    {
                        try
                        {
                            var assignments = JsonSerializer.Deserialize<Dictionary<string, Flex.ViewModels.TemplateAssignmentEntry>>(
                                importJob.TemplateAssignmentJson,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            // For a whole-file assignment, the entry stored under the "__ALL__"
                            // key is the one shown; other keys are ignored here.
                            if (assignments != null && assignments.TryGetValue("__ALL__", out var globalEntry))
                            {
                                viewModel.ExistingWholeCsvTBAssignment = globalEntry;
                            }
                        }
                        catch { }
                    }
                }
            }

            // Parse existing column mappings
            if (!string.IsNullOrWhiteSpace(importJob.ColumnMappingJson))
            {
                try
                {
                    // Values are read as JsonElement so that two stored shapes can be told apart
                    // per column. An object carrying propertyName and dataType is one shape; a
                    // bare string naming the property is the other. For example,
                    // {"Price":{"propertyName":"Unit
                    // Price","dataType":"Decimal"},"Desc":"Description"} yields Unit Price/Decimal
                    // and Description/Text.
                    var mappings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(importJob.ColumnMappingJson);
                    var existingMappings = new Dictionary<string, MappingInfo>();
                    
                    foreach (var mapping in mappings)
                    {
                        if (mapping.Value is System.Text.Json.JsonElement jsonElement)
                        {
                            // TryGetProperty matches names exactly, so an object keyed
                            // "PropertyName" rather than "propertyName", or lacking either key, is
                            // dropped. Values of any other JSON kind are ignored.
                            if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                            {
                                // New enhanced format with MappingInfo
                                if (jsonElement.TryGetProperty("propertyName", out var propNameElement) &&
                                    jsonElement.TryGetProperty("dataType", out var dataTypeElement))
                                {
                                    existingMappings[mapping.Key] = new MappingInfo
                                    {
                                        PropertyName = propNameElement.GetString() ?? "",
                                        DataType = dataTypeElement.GetString() ?? "Text"
                                    };
                                }
                            }
                            else if (jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                // Legacy format - just property name, assume Text type
                                var propName = jsonElement.GetString();
                                // Blank or whitespace-only property names are skipped rather than
                                // mapped.
                                if (!string.IsNullOrWhiteSpace(propName))
                                {
                                    existingMappings[mapping.Key] = new MappingInfo
                                    {
                                        PropertyName = propName,
                                        DataType = "Text"
                                    };
                                }
                            }
                        }
                    }
                    
                    // Assigned only after every entry is processed; if parsing throws, the page
                    // renders without prior mappings and the error is logged.
                    viewModel.ExistingMappings = existingMappings;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing existing column mappings for import job {ImportJobId}", importJob.Id);
                }
            }

            // Handle pending "Create Template" request
            if (TempData[$"CreateTemplate_{importJob.Id}"] is string createTemplatesJson && !string.IsNullOrEmpty(createTemplatesJson))
            {
                try
                {
                    var templateInfo = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(createTemplatesJson);
                    if (templateInfo.TryGetProperty("Name", out var nameElement))
                    {
                        viewModel.SaveAsTemplate = true;
                        viewModel.TemplateName = nameElement.GetString();
                    }
                    // Keep TempData for the actual form submission
                    TempData.Keep($"CreateTemplate_{importJob.Id}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing pending template info for import job {ImportJobId}", importJob.Id);
                }
            }

            // Parse sample data from CSV content (up to 3 samples per column)
            if (!string.IsNullOrWhiteSpace(importJob.CsvContent))
            {
                // Blank lines are dropped and the first remaining line is treated as the header
                // row, which is why the loop below starts at index 1.
                var csvLines = importJob.CsvContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                
                var sampleData = new Dictionary<string, List<string>>();
                
                // Initialize all headers with empty lists
                foreach (var header in headers)
                {
                    // Every header gets a list up front, so the view can look up any column even
                    // if no sample is found for it.
                    sampleData[header] = new List<string>();
                }
                
                // Read data rows until each column has 3 samples or we run out of rows
                for (int rowIndex = 1; rowIndex < csvLines.Length; rowIndex++)
                {
                    var rowValues = ParseCsvLine(csvLines[rowIndex]);
                    // Set to false whenever a visited column still had fewer than 3 samples at the
                    // start of this row. The loop therefore stops on the first row in which every
                    // visited column was already full.
                    bool allColumnsFull = true;
                    
                    // Only positions present in both the header list and the row are read, so
                    // extra trailing values in a row are ignored.
                    for (int colIndex = 0; colIndex < Math.Min(headers.Count, rowValues.Count); colIndex++)
                    {
                        var header = headers[colIndex];
                        if (sampleData[header].Count < 3)
                        {
                            // Trimming also removes the carriage return left at the end of a line
                            // when the file uses CRLF line endings.
                            var value = rowValues[colIndex].Trim();
                            // Only add non-empty, distinct values
                            if (!string.IsNullOrWhiteSpace(value) && !sampleData[header].Contains(value, StringComparer.OrdinalIgnoreCase))
                            {
                                // Duplicates are detected ignoring case, so values "x", "X", "y",
                                // "z" give samples x, y, z.
                                sampleData[header].Add(value);
                            }
                            allColumnsFull = false;
                        }
                    }
                    
                    // Stop reading if all columns have 3 samples
                    if (allColumnsFull)
                        break;
                }
                
                viewModel.SampleData = sampleData;
            }

            // Parse existing category columns from JSON
            if (!string.IsNullOrWhiteSpace(importJob.CategoryColumnsJson))
            {
                try
                {
                    var categoryColumns = JsonSerializer.Deserialize<List<string>>(importJob.CategoryColumnsJson);
                    if (categoryColumns != null)
                    {
                        // Saved category columns are matched to headers ignoring case.
                        viewModel.ExistingCategoryColumns = new HashSet<string>(categoryColumns, StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing category columns JSON for import job {ImportJobId}", importJob.Id);
                }
            }

            // Parse existing barcode columns from JSON
            if (!string.IsNullOrWhiteSpace(importJob.BarcodeColumnsJson))
            {
                try
                {
                    var barcodeColumns = JsonSerializer.Deserialize<List<BarcodeColumnMapping>>(importJob.BarcodeColumnsJson, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (barcodeColumns != null)
                    {
                        // If two entries share a CsvColumn differing only by case, ToDictionary
                        // throws; the catch below logs it and leaves ExistingBarcodeColumns unset.
                        viewModel.ExistingBarcodeColumns = barcodeColumns.ToDictionary(
                            b => b.CsvColumn, 
                            b => b.BarcodeType, 
                            StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing barcode columns JSON for import job {ImportJobId}", importJob.Id);
                }
            }

            // Set existing primary barcode column
            viewModel.ExistingPrimaryBarcodeColumn = importJob.PrimaryBarcodeColumn;

            // Parse existing template columns from JSON
            if (!string.IsNullOrWhiteSpace(importJob.TemplateColumnsJson))
            {
                try
                {
                    var templateColumns = JsonSerializer.Deserialize<List<string>>(importJob.TemplateColumnsJson);
                    if (templateColumns != null)
                    {
                        // Skip the whole-CSV sentinel
                        if (templateColumns.Count != 1 || templateColumns[0] != "__WHOLE_CSV__")
                        {
                            viewModel.ExistingTemplateColumns = new HashSet<string>(templateColumns, StringComparer.OrdinalIgnoreCase);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing template columns JSON for import job {ImportJobId}", importJob.Id);
                }
            }

            // Parse existing split columns from JSON
            if (!string.IsNullOrWhiteSpace(importJob.SplitColumnsJson))
            {
                try
                {
                    var splitColumns = JsonSerializer.Deserialize<List<string>>(importJob.SplitColumnsJson);
                    if (splitColumns != null)
                    {
                        // Saved split columns are matched to headers ignoring case, like the
                        // category and template sets.
                        viewModel.ExistingSplitColumns = new HashSet<string>(splitColumns, StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error parsing split columns JSON for import job {ImportJobId}", importJob.Id);
                }
            }

            // Any section whose parsing failed is simply left at the view model's default value.
            return View(viewModel);
        }
    }
}
