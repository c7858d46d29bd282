/*
 * Backs a CSV import page by turning uploaded files into header-keyed rows and passing them to the
 * import service. Index and GetTemplate supply vendors, saved templates and column mappings to the
 * page. Upload and Preview read the whole file into memory, split it into lines and parse each
 * line into a dictionary keyed by the trimmed header names. Run sends the raw file stream to
 * ImportService.ImportToDatabase, using a template mapping and default category, price list and
 * location ids. SaveTemplate and DeleteTemplate store or remove templates through PortalService,
 * and no state is kept between requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Every action here requires the ManageImports authorization policy.
/// </summary>
[Authorize(Policy = "ManageImports")]
public class ImportController : Controller
{
    // GET: /Import
    [HttpGet]
    public IActionResult Index()
    {
        var vendors = PortalService.GetVendors();
        ViewBag.Vendors = vendors;
        ViewBag.Templates = PortalService.GetImportTemplates();
        ViewBag.TemplateTypes = ImportService.TemplateTypes;
        ViewBag.ActiveTab = "upload";
        return View();
    }

    // GET: /Import/GetTemplate/{id} — returns template as JSON for JS to load + display
    [HttpGet]
    public IActionResult GetTemplate(int id)
    {
        var template = PortalService.GetImportTemplate(id);
        if (template == null) return NotFound();
        var columns = ImportService.GetColumns(template.TemplateType);
        var mapping = ImportService.BuildMapping(template.ColumnMappings);
        return Json(new { template, columns, mapping });
    }

    // POST: /Import/Upload — parse CSV headers + sample rows
    [HttpPost]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public async Task<IActionResult> Upload(IFormFile csvFile)
    {
        if (csvFile == null || csvFile.Length == 0)
            return Json(new { success = false, error = "No file uploaded" });

        // Keeps only the last path segment of the file name the client sent, and only this part is
        // echoed back in the response.
        var filename = Path.GetFileName(csvFile.FileName);
        var content = "";
        using (var reader = new StreamReader(csvFile.OpenReadStream()))
            content = await reader.ReadToEndAsync();

        // Each element is one physical line, and lines[0] is treated as the header row.
        var lines = content.Split('\n');
        if (lines.Length == 0)
            return Json(new { success = false, error = "Empty file" });

        // Pure CSV parser (handles quoted fields properly)
        static List<string> ParseCsvLine(string line)
        {
            var values = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside a quoted field, two quotes in a row stand for one literal quote, so
                    // one is appended and the index skips the second.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    values.Add(current.ToString());
                    current = new System.Text.StringBuilder();
                }
                else
                    current.Append(c);
            }
            // The last field has no comma after it, so it is added after the loop; a line ending
            // in a comma gets a trailing empty value, and an empty line yields one empty string.
            values.Add(current.ToString());
            return values;
        }

        var headers = ParseCsvLine(lines[0]);
        // Only the headers are trimmed, so the keys ignore surrounding spaces while the values are
        // kept as they are.
        headers = headers.Select(h => h.Trim()).ToList();

        // Get all rows as JSON dicts
        var rows = new List<Dictionary<string, string>>();
        // The sample holds at most 50 data rows, however long the file is.
        for (int i = 1; i < lines.Length && rows.Count < 50; i++)
        {
            var vals = ParseCsvLine(lines[i]);
            // The first row whose fields are all blank ends the scan, so trailing blank lines and
            // anything after a blank line are ignored.
            if (vals.All(v => string.IsNullOrEmpty(v.Trim()))) break;
            var row = new Dictionary<string, string>();
            // Fields are matched to headers by position up to the shorter count, so extra values
            // are dropped and missing ones are absent; if two headers share a name, the later
            // column wins.
            for (int j = 0; j < headers.Count && j < vals.Count; j++)
                row[headers[j]] = vals[j];
            rows.Add(row);
        }
        if (rows.Count == 0)
            return Json(new { success = false, error = "No data rows found" });

        return Json(new
        {
            success = true,
            filename = filename,
            headers = headers,
            sampleRows = rows,
            blobId = "local"
        });
    }

    // POST: /Import/Preview — parse full CSV and return preview rows
    [HttpPost]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public async Task<IActionResult> Preview(IFormFile csvFile)
    {
        if (csvFile == null || csvFile.Length == 0)
            return Json(new { success = false, error = "No file uploaded" });

        var content = "";
        using (var reader = new StreamReader(csvFile.OpenReadStream()))
            content = await reader.ReadToEndAsync();

        var lines = content.Split('\n');
        // At least one line beyond the header is required.
        if (lines.Length < 2) return Json(new { success = false, error = "File has no data rows" });

        // CSV parser handling quoted fields
        static List<string> ParseLine(string line)
        {
            var values = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else inQuotes = !inQuotes; }
                else if (c == ',' && !inQuotes) { values.Add(current.ToString()); current = new System.Text.StringBuilder(); }
                else current.Append(c);
            }
            values.Add(current.ToString());
            return values;
        }

        var headers = ParseLine(lines[0]).Select(h => h.Trim()).ToList();
        var allRows = new List<Dictionary<string, string>>();
        for (int i = 1; i < lines.Length; i++)
        {
            var vals = ParseLine(lines[i]);
            // Stops at the first blank row, as Upload does.
            if (vals.All(v => string.IsNullOrWhiteSpace(v))) break;
            var row = new Dictionary<string, string>();
            for (int j = 0; j < headers.Count && j < vals.Count; j++)
                row[headers[j]] = vals[j];
            allRows.Add(row);
        }

        return Json(new
        {
            success = true,
            headers,
            totalRows = allRows.Count,
            preview = allRows.Take(200).ToList()
        });
    }

    // POST: /Import/Run — execute import with optional mapping from template, return log
    [HttpPost]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public async Task<IActionResult> Run(IFormFile csvFile, string? importType, int? vendorId, int? templateId)
    {
        if (csvFile == null || csvFile.Length == 0)
            return Json(new { success = false, log = "", error = "No file uploaded" });

        // With no import type posted, the data is imported as Items.
        var templateType = importType ?? "Items";
        // The chosen saved template's column mapping is used; without one (or for an unknown id)
        // the default identity mapping applies.
        var template = templateId.HasValue ? PortalService.GetImportTemplate(templateId.Value) : null;
        var mapping = ImportService.BuildMapping(template?.ColumnMappings);

        // Each id stays 0 when GetDefaultRow finds no row for its table.
        int catId = 0, plId = 0, lgId = 0;
        var catRow = ImportService.GetDefaultRow<ItemCategory>();
        if (catRow != null) catId = catRow.ItemCategoryId;
        var plRow = ImportService.GetDefaultRow<PriceList>();
        if (plRow != null) plId = plRow.PriceListId;
        var lgRow = ImportService.GetDefaultRow<Location>();
        if (lgRow != null) lgId = lgRow.LocationId;
        // A missing vendorId falls back to 1 rather than rejecting the request.
        var vendorIdVal = vendorId ?? 1;

        string logText;
        try
        {
            // The stream is disposed when the try block exits, whether ImportToDatabase returns or
            // throws.
            using var stream = csvFile.OpenReadStream();
            logText = ImportService.ImportToDatabase(stream, templateType, mapping, vendorIdVal, ".", catId, plId, lgId);
        }
        catch (Exception ex)
        {
            // Any failure is reported as JSON with success false and the exception message, not as
            // an HTTP error status.
            return Json(new { success = false, log = "", error = ex.Message });
        }

        return Json(new
        {
            success = true,
            log = logText
        });
    }

    // POST: /Import/SaveTemplate — persist a new template or update existing
    [HttpPost]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public JsonResult SaveTemplate([FromBody] SaveTemplateRequest req)
    {
        if (req == null || string.IsNullOrWhiteSpace(req.Code))
            return Json(new { success = false, error = "Code is required" });

        // The mappings are stored as a JSON array of BarcodeColumnMapping objects, and an omitted
        // list serializes as [].
        var mappingJson = JsonSerializer.Serialize(req.ColumnMappings);
        var fileType = req.TemplateType == "items" ? "CSV" : "CSV";

        // Code, Name and Description are trimmed, a null Name or Description becomes an empty
        // string, and a null TemplateType becomes Items.
        PortalService.SaveImportTemplate(new ImportTemplateSaveData
        {
            Id = req.Id,
            Code = req.Code.Trim(),
            Name = (req.Name ?? "").Trim(),
            Description = (req.Description ?? "").Trim(),
            TemplateType = req.TemplateType ?? "Items",
            FileType = fileType,
            ColumnMappingsJson = mappingJson
        });

        return Json(new { success = true });
    }

    // POST: /Import/DeleteTemplate
    [HttpPost]
    public JsonResult DeleteTemplate(int id)
    {
        // Looking the template up first means an unknown id returns success false without calling
        // DeleteImportTemplate.
        var template = PortalService.GetImportTemplate(id);
        if (template == null) return Json(new { success = false });
        PortalService.DeleteImportTemplate(id);
        return Json(new { success = true });
    }
}

/// <summary>
/// Bound from the JSON body of SaveTemplate; Code defaults to an empty string, which SaveTemplate
/// rejects, so a body without a code fails validation.
/// </summary>
public class SaveTemplateRequest
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TemplateType { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a request that leaves out the mappings still serializes to a
    /// valid JSON array.
    /// </summary>
    public List<BarcodeColumnMapping> ColumnMappings { get; set; } = new();
}
