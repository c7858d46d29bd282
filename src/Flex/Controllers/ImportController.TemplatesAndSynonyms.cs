/*
 * Edits and soft-deletes the signed-in user's import templates, checks CSV text for structural
 * problems, and manages the header synonyms used to interpret column names. Each action that looks
 * up a template matches both the id and the user's OrganizationId, so a template from another
 * organization returns NotFound. GET actions load the entity and fill ViewBag lists for the form.
 * POST actions validate, copy posted fields onto the tracked entity and save. GetCsvHeaders and
 * ValidateCsvFormat both rely on ParseCsvLine, and the synonym actions answer with JSON and hand
 * storage to the header interpretation service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Text.Json;
using System.Linq;

namespace Flex.Controllers;

public partial class ImportController : Controller
{
    public async Task<IActionResult> EditTemplate(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var template = await _context.ImportTemplates
            .Include(t => t.Vendor)
            .Include(t => t.DefaultCategory)
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user!.OrganizationId);

        if (template == null)
        {
            return NotFound();
        }

        // Values are typed as object, so System.Text.Json gives each mapping value back as a
        // JsonElement rather than a string or number.
        ViewBag.CurrentMappings = JsonSerializer.Deserialize<Dictionary<string, object>>(template.ColumnMappingJson);
        // The dropdown offers only active vendors and non-system categories. The POST validation
        // below accepts any vendor or category in the organization.
        ViewBag.Vendors = await _context.Vendors
            .Where(v => v.OrganizationId == user!.OrganizationId && v.IsActive)
            .OrderBy(v => v.Name)
            .ToListAsync();
        ViewBag.Categories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user!.OrganizationId && !c.IsSystemCategory)
            .OrderBy(c => c.Name)
            .ToListAsync();

        return View(template);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditTemplate(int id, ImportTemplate template)
    {
        // The route id must agree with the bound model's Id, so a form posted to another
        // template's URL is rejected.
        if (id != template.Id)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        // Only this tracked entity is saved; the bound template is never attached. Fields not
        // copied below, such as ColumnMappingJson, IsActive and OrganizationId, keep their stored
        // values.
        var existingTemplate = await _context.ImportTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user!.OrganizationId);

        if (existingTemplate == null)
        {
            return NotFound();
        }

        // Check if another template with the same name exists
        var duplicateTemplate = await _context.ImportTemplates
            .AnyAsync(t => t.OrganizationId == user!.OrganizationId &&
                           t.Id != existingTemplate.Id &&
                           t.Name == template.Name &&
                           t.IsActive);

        // The check skips the template itself and inactive (soft-deleted) templates, so a deleted
        // template's name can be reused.
        if (duplicateTemplate)
        {
            ModelState.AddModelError("Name", "An import template with this name already exists.");
        }

        // A null VendorId or DefaultCategoryId passes and clears the link. A non-null id must
        // belong to the user's organization.
        if (template.VendorId != null &&
            !await _context.Vendors.AnyAsync(v => v.Id == template.VendorId && v.OrganizationId == user!.OrganizationId))
        {
            ModelState.AddModelError("VendorId", "The selected vendor was not found.");
        }

        if (template.DefaultCategoryId != null &&
            !await _context.ItemCategories.AnyAsync(c => c.Id == template.DefaultCategoryId && c.OrganizationId == user!.OrganizationId))
        {
            ModelState.AddModelError("DefaultCategoryId", "The selected category was not found.");
        }

        // Update basic properties
        existingTemplate.Name = template.Name;
        existingTemplate.Description = template.Description;
        existingTemplate.VendorId = template.VendorId;
        existingTemplate.DefaultCategoryId = template.DefaultCategoryId;
        existingTemplate.UpdateExistingItems = template.UpdateExistingItems;
        existingTemplate.MatchingField = template.MatchingField;
        // These assignments run before the ModelState check. When validation fails, the tracked
        // entity still carries the posted values, so the redisplayed view shows them, and nothing
        // is saved because SaveChangesAsync runs only on the valid path.
        existingTemplate.UpdatedBy = user!.UserName;

        if (ModelState.IsValid)
        {
            try
            {
                await _context.SaveChangesAsync();

                TempData["SuccessMessage"] = "Import template updated successfully.";
                return RedirectToAction(nameof(Templates));
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure becomes NotFound only when the row no longer exists. Any
                // other concurrency conflict is rethrown.
                if (!ImportTemplateExists(existingTemplate.Id))
                {
                    return NotFound();
                }
                throw;
            }
        }

        // The lists are rebuilt for the redisplayed form. ViewBag.CurrentMappings is not set on
        // this path, unlike the GET action.
        ViewBag.Vendors = await _context.Vendors
            .Where(v => v.OrganizationId == user.OrganizationId && v.IsActive)
            .OrderBy(v => v.Name)
            .ToListAsync();
        ViewBag.Categories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
            .OrderBy(c => c.Name)
            .ToListAsync();
        return View(existingTemplate);
    }


    /// <summary>
    /// ImportJobs is included so the confirmation page can show which jobs use the template.
    /// </summary>
    public async Task<IActionResult> DeleteTemplate(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        var template = await _context.ImportTemplates
            .Include(t => t.Vendor)
            .Include(t => t.DefaultCategory)
            .Include(t => t.ImportJobs)
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user!.OrganizationId);

        if (template == null)
        {
            return NotFound();
        }

        return View(template);
    }

    /// <summary>
    /// ActionName lets this POST share the DeleteTemplate URL with the GET confirmation page.
    /// </summary>
    [HttpPost, ActionName("DeleteTemplate")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteTemplateConfirmed(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        var template = await _context.ImportTemplates
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user!.OrganizationId);

        if (template == null)
        {
            return NotFound();
        }

        // Check if template is being used by active import jobs
        var activeJobs = await _context.ImportJobs
            .CountAsync(j => j.ImportTemplateId == id &&
                             j.OrganizationId == user!.OrganizationId &&
                             (j.Status == ImportStatus.Pending || j.Status == ImportStatus.Processing));

        // Only Pending or Processing jobs block deletion. For example, two pending jobs produce
        // the message "...being used by 2 active import job(s)."
        if (activeJobs > 0)
        {
            TempData["ErrorMessage"] = $"Cannot delete template '{template.Name}' because it is being used by {activeJobs} active import job(s).";
            return RedirectToAction(nameof(Templates));
        }

        // Soft delete
        template.IsActive = false;
        // The row is kept, so import jobs that reference it by ImportTemplateId still resolve.
        template.UpdatedBy = user!.UserName;

        await _context.SaveChangesAsync();

        TempData["SuccessMessage"] = "Import template deleted successfully.";
        return RedirectToAction(nameof(Templates));
    }

    /// <summary>
    /// Used only by the concurrency handler. The check matches on id alone, without filtering by
    /// organization or IsActive.
    /// </summary>
    private bool ImportTemplateExists(int id)
    {
        return _context.ImportTemplates.Any(e => e.Id == id);
    }

    /// <summary>
    /// Headers come from the first line only. Trim strips a trailing carriage return from CRLF
    /// files before the line is parsed.
    /// </summary>
    private List<string> GetCsvHeaders(string csvContent)
    {
        if (string.IsNullOrWhiteSpace(csvContent))
        {
            return new List<string>();
        }

        var lines = csvContent.Split('\n');
        if (lines.Length == 0)
        {
            return new List<string>();
        }

        var headerLine = lines[0].Trim();
        return ParseCsvLine(headerLine);
    }

    /// <summary>
    /// Splits one line on commas outside double quotes, drops the quote characters and turns a
    /// doubled quote inside quotes into one quote. Example: x,"He said ""hi""",y yields x, He said
    /// "hi", and y.
    /// </summary>
    private List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = "";
        var inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (c == '"')
            {
                // A doubled quote is treated as an escape only inside a quoted field. Outside
                // quotes, each quote simply toggles the quoted state.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // Double quote - add single quote to current
                    current += "\"";
                    i++; // Skip next quote
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                // Each field is trimmed after the quotes are removed, so " a " in quotes becomes
                // a.
                result.Add(current.Trim());
                current = "";
            }
            else
            {
                current += c;
            }
        }

        // Add the last field if there's content or if line ends with comma
        if (!string.IsNullOrEmpty(current) || line.EndsWith(','))
        {
            // A trailing comma yields a final empty field, so a, gives two fields. An empty line
            // gives an empty list.
            result.Add(current.Trim());
        }

        return result;
    }

    /// <summary>
    /// Returns human-readable issue messages, and an empty list means no problems were found. The
    /// empty-content, too-few-rows and no-header checks return early. The later checks accumulate
    /// messages.
    /// </summary>
    private List<string> ValidateCsvFormat(string csvContent)
    {
        var issues = new List<string>();

        if (string.IsNullOrWhiteSpace(csvContent))
        {
            issues.Add("CSV file is empty");
            return issues;
        }

        // Blank lines are removed, so row numbers count non-empty lines with the header as row 1.
        // For example, a header, a blank line and then a bad row reports the bad row as row 2.
        var lines = csvContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
        {
            issues.Add("CSV must contain at least a header row and one data row");
            return issues;
        }

        // Check header row
        var headers = GetCsvHeaders(csvContent);
        var expectedColumnCount = headers.Count;

        if (expectedColumnCount == 0)
        {
            issues.Add("No headers found in CSV file");
            return issues;
        }

        // Check for duplicate headers
        var duplicateHeaders = headers.GroupBy(h => h)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicateHeaders.Any())
        {
            issues.Add($"Duplicate column headers found: {string.Join(", ", duplicateHeaders)}");
        }

        // Check data rows for consistent column count
        var rowsWithWrongColumnCount = new List<int>();
        for (int i = 1; i < lines.Length; i++)
        {
            var dataFields = ParseCsvLine(lines[i]);
            if (dataFields.Count != expectedColumnCount)
            {
                rowsWithWrongColumnCount.Add(i + 1); // 1-based row number
            }
        }

        if (rowsWithWrongColumnCount.Any())
        {
            // Up to ten rows are listed in full. With twelve bad rows, the message gives the count
            // 12 and lists the first ten followed by an ellipsis.
            if (rowsWithWrongColumnCount.Count <= 10)
            {
                issues.Add($"Column count mismatch on rows: {string.Join(", ", rowsWithWrongColumnCount)}. Expected {expectedColumnCount} columns but found different counts.");
            }
            else
            {
                issues.Add($"Column count mismatch on {rowsWithWrongColumnCount.Count} rows. Expected {expectedColumnCount} columns. First 10 problematic rows: {string.Join(", ", rowsWithWrongColumnCount.Take(10))}...");
            }
        }

        // Check for common delimiter issues
        if (csvContent.Contains("\t"))
        {
            issues.Add("Tab characters detected. This importer expects comma-separated values.");
        }

        return issues;
    }

    /// <summary>
    /// Challenge sends an unauthenticated request to sign-in. MappingTypes lists every
    /// HeaderMappingType, with the enum's integer as Value and its name as Text.
    /// </summary>
    public async Task<IActionResult> Settings()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var synonyms = await _headerInterpretationService.GetSynonymsAsync(user.OrganizationId);
        var presetProperties = await _context.PresetProperties
            .Where(p => p.OrganizationId == user.OrganizationId && p.IsActive)
            .OrderBy(p => p.CsvColumnName)
            .ToListAsync();

        var viewModel = new ImportSettingsViewModel
        {
            Synonyms = synonyms,
            PresetProperties = presetProperties,
            MappingTypes = Enum.GetValues<HeaderMappingType>()
                .Select(t => new SelectListItem { Value = ((int)t).ToString(), Text = t.ToString() })
                .ToList()
        };

        return View(viewModel);
    }

    /// <summary>
    /// Every outcome is a JSON object with a success flag, for client-side script. Service
    /// exceptions are logged and replaced with a generic message. On success, the saved synonym is
    /// echoed with mappingType as both an integer and a name.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddSynonym(string synonym, HeaderMappingType mappingType, string? propertyName, string? barcodeType)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, message = "User not found" });
        }

        if (string.IsNullOrWhiteSpace(synonym))
        {
            return Json(new { success = false, message = "Synonym is required" });
        }

        try
        {
            var newSynonym = await _headerInterpretationService.AddSynonymAsync(synonym, mappingType, propertyName, barcodeType, user.OrganizationId);
            return Json(new
            {
                success = true,
                synonym = new
                {
                    id = newSynonym.Id,
                    synonym = newSynonym.Synonym,
                    mappingType = (int)newSynonym.MappingType,
                    mappingTypeName = newSynonym.MappingType.ToString(),
                    propertyName = newSynonym.PropertyName,
                    barcodeType = newSynonym.BarcodeType,
                    isBuiltIn = newSynonym.IsBuiltIn
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding synonym {Synonym}", synonym);
            return Json(new { success = false, message = "Error adding synonym" });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateSynonym(int id, string synonym, HeaderMappingType mappingType, string? propertyName, string? barcodeType)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, message = "User not found" });
        }

        if (string.IsNullOrWhiteSpace(synonym))
        {
            return Json(new { success = false, message = "Synonym is required" });
        }

        // UpdateSynonymAsync receives no organization id, so ownership is checked here first.
        // Synonyms outside the user's organization are refused before the service is called.
        var hasAccess = await _context.HeaderSynonyms.AnyAsync(s => s.Id == id && s.OrganizationId == user.OrganizationId);
        if (!hasAccess)
        {
            return Json(new { success = false, message = "Cannot update built-in synonyms or synonym not found" });
        }

        try
        {
            // A false return from the service is reported with the same message as the ownership
            // failure, so the client cannot tell the two cases apart.
            var updated = await _headerInterpretationService.UpdateSynonymAsync(id, synonym, mappingType, propertyName, barcodeType);
            if (!updated)
            {
                return Json(new { success = false, message = "Cannot update built-in synonyms or synonym not found" });
            }
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating synonym {Id}", id);
            return Json(new { success = false, message = "Error updating synonym" });
        }
    }
}
