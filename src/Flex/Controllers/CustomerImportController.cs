/*
 * Runs a four-step customer import wizard: upload a CSV, map its columns to customer fields,
 * preview with duplicate detection, then process. Each request hands state to the next through
 * session strings. Upload stores the raw CSV text and the JSON headers, and the mapping POST adds
 * the mapping and the built rows. Each later step redirects back to Upload when the key it needs
 * is missing. Parsing, row building, duplicate detection and the import itself are done by the
 * import service, while the controller checks mapping rules and gathers duplicate resolutions from
 * the form.
 */
using System.Text.Json;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Controller for importing customers from CSV files
/// </summary>
[Authorize(Policy = "ManageImports")]
public class CustomerImportController : Controller
{
    private readonly ICustomerImportService _importService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<CustomerImportController> _logger;

    // Session keys for multi-step wizard state
    private const string SessionCsvContent = "CustomerImport_CsvContent";
    private const string SessionHeaders = "CustomerImport_Headers";
    private const string SessionColumnMapping = "CustomerImport_ColumnMapping";
    private const string SessionRows = "CustomerImport_Rows";

    public CustomerImportController(
        ICustomerImportService importService,
        UserManager<ApplicationUser> userManager,
        ILogger<CustomerImportController> logger)
    {
        _importService = importService;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Step 1: Show upload form
    /// </summary>
    public IActionResult Upload()
    {
        return View();
    }

    /// <summary>
    /// Step 1: Process uploaded CSV file
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Upload(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            TempData["ErrorMessage"] = "Please select a CSV file to upload.";
            return View();
        }

        // Only the file name's extension is checked; the content is not inspected before parsing.
        if (!file.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            TempData["ErrorMessage"] = "Only CSV files are supported.";
            return View();
        }

        string csvContent;
        // The whole upload is read into one string, and that full text is later kept in session.
        using (var reader = new StreamReader(file.OpenReadStream()))
        {
            csvContent = await reader.ReadToEndAsync();
        }

        var (headers, dataRows) = _importService.ParseCsv(csvContent);

        // A file with a header line but no data rows fails here as well, because both counts must
        // be non-zero.
        if (headers.Count == 0 || dataRows.Count == 0)
        {
            TempData["ErrorMessage"] = "The CSV file is empty or has no data rows.";
            return View();
        }

        // Store raw CSV in session for the later wizard steps
        HttpContext.Session.SetString(SessionCsvContent, csvContent);
        // Session holds only strings, so the header list is stored as JSON and deserialized again
        // in MapColumns.
        HttpContext.Session.SetString(SessionHeaders, JsonSerializer.Serialize(headers));
        // MapColumns reads FileName with Peek, which leaves it in TempData, so reloading the
        // mapping page still shows the name.
        TempData["FileName"] = file.FileName;
        TempData["RowCount"] = dataRows.Count;

        return RedirectToAction(nameof(MapColumns));
    }

    /// <summary>
    /// Step 2: Show column mapping UI
    /// </summary>
    public IActionResult MapColumns()
    {
        // Only the headers key gates this page; Upload sets it together with the CSV content that
        // is parsed below.
        var headersJson = HttpContext.Session.GetString(SessionHeaders);
        if (string.IsNullOrEmpty(headersJson))
        {
            TempData["ErrorMessage"] = "No CSV data found. Please upload a file first.";
            return RedirectToAction(nameof(Upload));
        }

        var headers = JsonSerializer.Deserialize<List<string>>(headersJson)!;
        var suggestions = _importService.GetAutoMappingSuggestions(headers);
        var fields = _importService.GetAvailableFields();

        var csvContent = HttpContext.Session.GetString(SessionCsvContent);
        // Sample values come from reparsing the stored CSV text on every render, not from cached
        // rows.
        var (_, dataRows) = _importService.ParseCsv(csvContent!);
        var sampleData = new Dictionary<string, List<string>>();
        foreach (var header in headers)
        {
            // Takes the first three non-blank values of each column, and a row missing the header
            // counts as blank. For example, values "", "a", " ", "b", "c", "d" give a, b, c.
            sampleData[header] = dataRows.Select(r => r.GetValueOrDefault(header, ""))
                                    .Where(v => !string.IsNullOrWhiteSpace(v))
                                    .Take(3)
                                    .ToList();
        }

        var mappingJson = HttpContext.Session.GetString(SessionColumnMapping);
        Dictionary<string, string>? existingMapping = null;
        if (!string.IsNullOrEmpty(mappingJson))
        {
            existingMapping = JsonSerializer.Deserialize<Dictionary<string, string>>(mappingJson);
        }

        ViewBag.Headers = headers;
        // A mapping saved by an earlier valid submission wins over auto suggestions. A submission
        // rejected by validation is never saved, so after that redirect the page shows the
        // previous valid mapping or the suggestions.
        ViewBag.Suggestions = existingMapping ?? suggestions;
        ViewBag.Fields = fields;
        ViewBag.SampleData = sampleData;
        ViewBag.RowCount = dataRows.Count;
        ViewBag.FileName = TempData.Peek("FileName") ?? "uploaded file";

        return View();
    }

    /// <summary>
    /// Step 2: Process column mapping
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult MapColumns(Dictionary<string, string> mapping)
    {
        var headersJson = HttpContext.Session.GetString(SessionHeaders);
        var csvContent = HttpContext.Session.GetString(SessionCsvContent);

        if (string.IsNullOrEmpty(headersJson) || string.IsNullOrEmpty(csvContent))
        {
            TempData["ErrorMessage"] = "Session expired. Please upload the file again.";
            return RedirectToAction(nameof(Upload));
        }

        // Mapping keys are CSV headers and values are target field names, where "skip" and empty
        // both mean the column is not imported.
        var mappedFields = mapping.Values.Where(v => v != "skip" && !string.IsNullOrEmpty(v)).ToList();

        bool hasName = mappedFields.Contains("name");
        bool hasFirstName = mappedFields.Contains("firstName");
        bool hasLastName = mappedFields.Contains("lastName");

        if (!hasName && !hasFirstName && !hasLastName)
        {
            TempData["ErrorMessage"] = "At least one name field must be mapped (Name, First Name, or Last Name).";
            return RedirectToAction(nameof(MapColumns));
        }

        // Full name excludes every part field, including middleName and suffix. So name with
        // middleName is rejected, and middleName alone is already rejected by the check above.
        if (hasName && (hasFirstName || hasLastName || mappedFields.Contains("middleName") || mappedFields.Contains("suffix")))
        {
            TempData["ErrorMessage"] = "Cannot map both 'Name (Full)' and individual name parts. Choose one approach.";
            return RedirectToAction(nameof(MapColumns));
        }

        bool hasFullAddress = mappedFields.Contains("fullAddress");
        var addressComponents = new[] {
            "address",
            "address2",
            "city",
            "state",
            "postalCode",
            "country"
        };
        // Any one of these six component fields, combined with fullAddress, triggers the conflict
        // below.
        bool hasAddressComponents = mappedFields.Any(f => addressComponents.Contains(f));

        if (hasFullAddress && hasAddressComponents)
        {
            TempData["ErrorMessage"] = "Cannot map both 'Full Address' and individual address fields. Choose one approach.";
            return RedirectToAction(nameof(MapColumns));
        }

        // The mapping is saved only after every rule has passed.
        HttpContext.Session.SetString(SessionColumnMapping, JsonSerializer.Serialize(mapping));

        var (_, dataRows) = _importService.ParseCsv(csvContent);
        var parsedRows = new List<CustomerImportRow>();
        // Each row gets its zero-based position among the data rows. Duplicate results and form
        // resolutions both refer to rows by this index.
        for (int i = 0; i < dataRows.Count; i++)
        {
            var row = _importService.BuildRow(i, dataRows[i], mapping);
            parsedRows.Add(row);
        }

        // Preview and Process work from these serialized rows and do not reparse the CSV.
        HttpContext.Session.SetString(SessionRows, JsonSerializer.Serialize(parsedRows));

        return RedirectToAction(nameof(Preview));
    }

    /// <summary>
    /// Step 3: Preview with duplicate detection
    /// </summary>
    public async Task<IActionResult> Preview()
    {
        var rowsJson = HttpContext.Session.GetString(SessionRows);
        if (string.IsNullOrEmpty(rowsJson))
        {
            TempData["ErrorMessage"] = "No import data found. Please start over.";
            return RedirectToAction(nameof(Upload));
        }

        var user = await _userManager.GetUserAsync(User);
        var rows = JsonSerializer.Deserialize<List<CustomerImportRow>>(rowsJson)!;
        // Duplicates are looked up only within the current user's organization.
        var duplicates = await _importService.DetectDuplicatesAsync(rows, user!.OrganizationId);

        ViewBag.Rows = rows;
        ViewBag.Duplicates = duplicates;
        // The set of flagged row indices lets the view check each row directly.
        ViewBag.DuplicateRowIndices = new HashSet<int>(duplicates.Select(d => d.RowIndex));

        var mappingJson = HttpContext.Session.GetString(SessionColumnMapping);

        if (!string.IsNullOrEmpty(mappingJson))
        {
            var mapping = JsonSerializer.Deserialize<Dictionary<string, string>>(mappingJson)!;
            var mappedValues = mapping.Values.ToHashSet();
            // This only sets a warning flag and does not block the import when no email, phone or
            // mobile phone column is mapped.
            if (!mappedValues.Contains("email") &&
                !mappedValues.Contains("phone") &&
                !mappedValues.Contains("mobilePhone"))
            {
                ViewBag.NoContactWarning = true;
            }
        }

        return View();
    }

    /// <summary>
    /// Step 4: Execute import
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Process()
    {
        var rowsJson = HttpContext.Session.GetString(SessionRows);
        if (string.IsNullOrEmpty(rowsJson))
        {
            TempData["ErrorMessage"] = "Session expired. Please start over.";
            return RedirectToAction(nameof(Upload));
        }

        var resolutions = new Dictionary<int, string>();
        // Resolutions arrive as form keys like "resolutions[12]". Slicing off the 12-character
        // prefix and the closing bracket leaves "12", which becomes index 12. Keys whose inner
        // text is not an integer are ignored, and rows with no key get no dictionary entry.
        foreach (var key in Request.Form.Keys)
        {
            if (key.StartsWith("resolutions[") && key.EndsWith("]"))
            {
                var indexStr = key["resolutions[".Length..^1];
                if (int.TryParse(indexStr, out int index))
                {
                    resolutions[index] = Request.Form[key].ToString();
                }
            }
        }

        var user = await _userManager.GetUserAsync(User);
        var rows = JsonSerializer.Deserialize<List<CustomerImportRow>>(rowsJson)!;

        // The user's email is passed together with the organization.
        var result = await _importService.ProcessImportAsync(
            rows, resolutions, user!.OrganizationId, user.Email);

        // Session keys are removed only after the import returns, so if it throws the wizard state
        // stays. A repeated post after success finds no rows and redirects to Upload.
        HttpContext.Session.Remove(SessionCsvContent);
        HttpContext.Session.Remove(SessionHeaders);
        HttpContext.Session.Remove(SessionColumnMapping);
        HttpContext.Session.Remove(SessionRows);

        // The Results view is rendered directly with the import result instead of redirecting.
        return View("Results", result);
    }
}
