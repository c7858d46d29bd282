/*
 * Serves JSON endpoints that read and change the barcodes of an item template, plus helpers for
 * recalculating template properties and for building view data. Each endpoint resolves the
 * signed-in user, limits lookups to that user's OrganizationId and hands the barcode work to
 * _templateBarcodeService. After any change to a template's barcodes, the endpoint calls
 * SyncBarcodesToItemsAsync so items made from the template carry the same set. The recalculation
 * helper follows CalculationPropertyReferences from a changed property to the calculations that
 * use it and evaluates each one with DataTable.Compute. It then recurses into whatever those
 * results change, and saves once per level.
 */
using System.Text;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    // Property name constants for cost/price identification
    private static readonly string[] CostPropertyNames = { "Cost", "Unit Cost", "UnitCost", "VendorCost" };
    private static readonly string[] PricePropertyNames = { "Unit Price", "UnitPrice", "Price", "RetailPrice" };

    /// <summary>
    /// Get all barcodes for a template
    /// </summary>
    [HttpGet]
    [Route("api/ItemTemplates/{templateId}/barcodes")]
    public async Task<IActionResult> GetTemplateBarcodes(int templateId)
    {
        try
        {
            // The user is assumed to be signed in; if GetUserAsync returns null, the
            // null-forgiving access throws, and the catch below turns that into a 500 response.
            var user = await _userManager.GetUserAsync(User);
            var template = await _context.ItemTemplates
                .Where(t => t.Id == templateId && t.OrganizationId == user!.OrganizationId)
                .FirstOrDefaultAsync();

            // A template id that exists but belongs to another organization is filtered out by the
            // query, so it gets the same 404 as a missing id.
            if (template == null)
            {
                return NotFound();
            }

            var barcodes = await _templateBarcodeService.GetTemplateBarcodeAsync(templateId);

            return Json(barcodes.Select(b => new
            {
                id = b.Id,
                barcodeValue = b.BarcodeValue,
                barcodeType = b.Type,
                isPrimary = b.IsPrimary
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving barcodes for template {TemplateId}", templateId);
            // Unlike the POST endpoints in this file, which answer with a normal JSON body holding
            // success false, this GET reports failure as an HTTP 500 with the exception message.
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Get distinct barcode types for the user's organization
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetBarcodeTypes()
    {
        var user = await _userManager.GetUserAsync(User);
        var barcodeTypes = await _templateBarcodeService.GetDistinctBarcodeTypesAsync(user!.OrganizationId);

        // Add predefined barcode types that should always be available
        var predefinedTypes = new[] { "Internal", "UPC", "EAN", "SKU", "Serial Number", "Lot Number", "QR Code" };
        // Union already drops duplicates, so a type the organization uses that matches a
        // predefined one appears once. For example, stored types {"UPC", "Pallet"} give "EAN",
        // "Internal", "Lot Number", "Pallet", "QR Code", "Serial Number", "SKU", "UPC" after
        // sorting with the default string comparer.
        var allTypes = barcodeTypes.Union(predefinedTypes).Distinct().OrderBy(t => t).ToList();

        return Json(allTypes);
    }

    /// <summary>
    /// Add a barcode to a template
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> AddBarcode(
        int templateId,
        string barcodeValue,
        string barcodeType,
        bool isPrimary = false)
    {
        try
        {
            _logger.LogInformation("=== START AddBarcode === Template: {TemplateId}, Value: {Value}, Type: {Type}, Primary: {IsPrimary}",
                templateId, barcodeValue, barcodeType, isPrimary);

            var user = await _userManager.GetUserAsync(User);

            var template = await _context.ItemTemplates
                .Where(t => t.Id == templateId && t.OrganizationId == user!.OrganizationId)
                .FirstOrDefaultAsync();

            if (template == null)
            {
                _logger.LogWarning("Template {TemplateId} not found for organization {OrgId}", templateId, user!.OrganizationId);
                return NotFound();
            }
            _logger.LogDebug("Template validation passed for {TemplateId}", templateId);

            // Uniqueness is checked on the value and type pair within the organization, before
            // anything is written. A duplicate returns success false and is not an HTTP error.
            var isUnique = await _templateBarcodeService.IsBarcodeUniqueAsync(barcodeValue, barcodeType, user!.OrganizationId);
            if (!isUnique)
            {
                _logger.LogWarning("Barcode uniqueness check failed: {Value} ({Type})", barcodeValue, barcodeType);
                return Json(new { success = false, error = $"Barcode '{barcodeValue}' with type '{barcodeType}' already exists" });
            }
            _logger.LogDebug("Barcode uniqueness check passed");

            _logger.LogInformation("Calling AddBarcodeAsync...");
            // The barcode is saved to the template first. The sync below then copies the
            // template's full barcode set to its items, so the call order matters.
            var barcode = await _templateBarcodeService.AddBarcodeAsync(
                templateId,
                barcodeValue,
                barcodeType,
                isPrimary,
                user.OrganizationId);

            _logger.LogInformation("✅ AddBarcodeAsync succeeded - Barcode ID: {BarcodeId}", barcode.Id);

            // Sync to items
            _logger.LogInformation("Calling SyncBarcodesToItemsAsync...");
            await _templateBarcodeService.SyncBarcodesToItemsAsync(templateId, user.OrganizationId);
            _logger.LogInformation("✅ SyncBarcodesToItemsAsync succeeded");

            _logger.LogInformation("=== END AddBarcode SUCCESS ===");

            return Json(new
            {
                success = true,
                barcode = new
                {
                    id = barcode.Id,
                    barcodeValue = barcode.BarcodeValue,
                    barcodeType = barcode.Type,
                    isPrimary = barcode.IsPrimary
                },
                message = "Barcode added and synced to all items from this template"
            });
        }
        catch (Exception ex)
        {
            // Builds one text block for the log that holds the outer exception and every nested
            // InnerException, each with its level number, type, message and stack trace.
            var errorDetails = new StringBuilder();
            errorDetails.AppendLine($"Exception: {ex.GetType().Name}");
            errorDetails.AppendLine($"Message: {ex.Message}");
            errorDetails.AppendLine($"StackTrace: {ex.StackTrace}");

            var innerEx = ex.InnerException;
            var innerLevel = 1;
            // Walks the whole InnerException chain until it reaches null, numbering the levels
            // from 1.
            while (innerEx != null)
            {
                errorDetails.AppendLine($"--- Inner Exception {innerLevel} ---");
                errorDetails.AppendLine($"Type: {innerEx.GetType().Name}");
                errorDetails.AppendLine($"Message: {innerEx.Message}");
                errorDetails.AppendLine($"StackTrace: {innerEx.StackTrace}");
                innerEx = innerEx.InnerException;
                innerLevel++;
            }

            _logger.LogError("❌ Error adding barcode to template {TemplateId}\n{ExceptionDetails}", templateId, errorDetails.ToString());
            _logger.LogError("=== END AddBarcode FAILURE ===");

            // The client gets only the outer message and at most the first inner message. For
            // example, outer "A" wrapping "B" wrapping "C" returns "A | Inner: B", while the log
            // above keeps all three.
            var errorMessage = ex.Message;
            if (ex.InnerException != null)
            {
                errorMessage += " | Inner: " + ex.InnerException.Message;
            }

            return Json(new { success = false, error = errorMessage, exceptionType = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Remove a barcode from a template
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> RemoveBarcode(int barcodeId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);

            // Get the barcode to find the template ID
            var barcode = await _context.ItemTemplateBarcodes
                .Where(b => b.Id == barcodeId && b.OrganizationId == user!.OrganizationId)
                .FirstOrDefaultAsync();

            if (barcode == null)
            {
                // A barcode that is missing gets the same message as one owned by another
                // organization, because the query filters on both id and OrganizationId.
                return Json(new { success = false, error = "Barcode not found or cannot be deleted" });
            }

            // The template id is read from the barcode before RemoveBarcodeAsync runs, so the
            // later sync still knows which template's items to update.
            var templateId = barcode.ItemTemplateId;
            var result = await _templateBarcodeService.RemoveBarcodeAsync(barcodeId, user!.OrganizationId);

            // A false result from the service returns an error and skips the sync, so items are
            // left as they were.
            if (!result)
            {
                return Json(new { success = false, error = "Barcode not found or cannot be deleted" });
            }

            // Sync removal to all items from this template
            await _templateBarcodeService.SyncBarcodesToItemsAsync(templateId, user.OrganizationId);

            return Json(new { success = true, message = "Barcode removed and synced to all items from this template" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing barcode {BarcodeId}", barcodeId);
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Set a barcode as primary
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> SetPrimaryBarcode(int barcodeId, int templateId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            var result = await _templateBarcodeService.SetPrimaryBarcodeAsync(barcodeId, templateId, user!.OrganizationId);

            // When the service reports it could not set the primary barcode, no sync runs and the
            // items keep their current primary barcode.
            if (!result)
            {
                return Json(new { success = false, error = "Unable to set primary barcode" });
            }

            // Sync primary barcode change to all existing items from this template
            await _templateBarcodeService.SyncBarcodesToItemsAsync(templateId, user.OrganizationId);

            return Json(new { success = true, message = "Primary barcode updated and synced to all items from this template" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting primary barcode {BarcodeId} for template {TemplateId}", barcodeId, templateId);
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Generate an internal barcode for a template
    /// </summary>
    [HttpPost]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GenerateInternalBarcode(int templateId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);

            var template = await _context.ItemTemplates
                .Where(t => t.Id == templateId && t.OrganizationId == user!.OrganizationId)
                .FirstOrDefaultAsync();

            if (template == null)
            {
                return NotFound();
            }

            // Asks the service for the organization's next internal value with the "INT" prefix.
            // The result is stored as type "Internal" and as the primary barcode, with no separate
            // uniqueness check here.
            var barcodeValue = await _templateBarcodeService.GenerateNextInternalBarcodeAsync(user!.OrganizationId, "INT");

            var barcode = await _templateBarcodeService.AddBarcodeAsync(
                templateId,
                barcodeValue,
                "Internal",
                isPrimary: true,
                user.OrganizationId);

            await _templateBarcodeService.SyncBarcodesToItemsAsync(templateId, user.OrganizationId);

            return Json(new
            {
                success = true,
                barcode = new
                {
                    id = barcode.Id,
                    barcodeValue = barcode.BarcodeValue,
                    barcodeType = barcode.Type,
                    isPrimary = barcode.IsPrimary
                },
                message = "Internal barcode generated and synced to all items from this template"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating internal barcode for template {TemplateId}", templateId);
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Helper method to add child locations recursively
    /// </summary>
    private void AddChildLocations(List<SelectListItem> selectList, List<Location> allLocations, int parentId, int level, HashSet<int> processedIds)
    {
        // Appends the children of parentId in depth-first order, so each child is followed at once
        // by its own descendants before its next sibling.
        var children = allLocations.Where(l => l.ParentLocationId == parentId);
        foreach (var child in children)
        {
            // Indents with non-breaking spaces so HTML keeps the width. There are four per level,
            // so level 2 gives eight before the "├─" marker.
            var indent = new string('\u00A0', level * 4);
            // The parent name in brackets depends on ParentLocation being loaded; if it is not
            // loaded, the brackets show an empty string.
            var parentName = child.ParentLocation?.Name ?? "";
            selectList.Add(new SelectListItem
            {
                Value = child.Id.ToString(),
                Text = $"{indent}├─ {child.Name} ({parentName})"
            });
            // Records every location placed in the list, at every depth, in the shared
            // processedIds set.
            processedIds.Add(child.Id);
            AddChildLocations(selectList, allLocations, child.Id, level + 1, processedIds);
        }
    }

    /// <summary>
    /// Recalculate template-level calculations that had the changed property as a dependency
    /// </summary>
    private async Task<List<object>> RecalculateDependentTemplatePropertiesAsync(int changedPropertyId, HashSet<int>? alreadyProcessed = null)
    {
        // alreadyProcessed holds the current chain of the recursive walk. A property already in it
        // returns an empty list, so a cycle of calculations (A feeds B, B feeds A) ends instead of
        // recursing forever.
        alreadyProcessed ??= new HashSet<int>();
        if (alreadyProcessed.Contains(changedPropertyId))
        {
            return new List<object>();
        }
        // The id stays in the set only while its dependents are being processed; it is removed
        // again at the end.
        alreadyProcessed.Add(changedPropertyId);

        var updatedProperties = new List<object>();

        // Find all template-level calculations (both disabled and enabled) that reference this property
        // CalculationPropertyReference stores references by TEMPLATE PROPERTY ID (ReferencedTemplatePropertyId)
        var calcs = await _context.CalculationPropertyReferences
            .Where(r => r.ReferencedTemplatePropertyId == changedPropertyId)
            .Include(r => r.PropertyCalculation)
                .ThenInclude(c => c!.TemplateProperty)
            .Include(r => r.PropertyCalculation)
                .ThenInclude(c => c!.PropertyReferences)
                .ThenInclude(pr => pr.ReferencedTemplateProperty)
            .Where(r => r.PropertyCalculation != null && r.PropertyCalculation.TemplateProperty != null)
            .ToListAsync();

        foreach (var calcRef in calcs)
        {
            var calc = calcRef.PropertyCalculation;
            // The query loads disabled calculations too, but these are skipped along with any that
            // have no target property, so only enabled calculations are evaluated.
            if (calc == null || !calc.IsEnabled || calc.TemplateProperty == null)
                continue;

            var dependentProperty = calc.TemplateProperty!;

            try
            {
                // Evaluate the expression
                var expression = calc.Expression;

                // Replace all property references with their current values
                if (calc.PropertyReferences != null)
                {
                    foreach (var propRef in calc.PropertyReferences)
                    {
                        if (propRef.ReferencedTemplateProperty != null)
                        {
                            // A referenced property with no value counts as "0" in the expression.
                            var value = propRef.ReferencedTemplateProperty.PropertyValue ?? "0";
                            // Placeholders are keyed by the reference record's Id in braces, not
                            // by the property id. For example, "{12} * {13}", with reference 12
                            // pointing to value "4" and reference 13 to "2.5", becomes "4 * 2.5".
                            expression = expression.Replace($"{{{propRef.Id}}}", value);
                        }
                    }
                }

                // Evaluate using DataTable compute
                var dt = new System.Data.DataTable();
                // DataTable.Compute evaluates the substituted text as a data-column expression, so
                // "4 * 2.5" gives 10. A value that is not numeric makes the expression invalid and
                // throws, which the catch below handles.
                var result = dt.Compute(expression, string.Empty);

                if (result != null)
                {
                    var newValue = result.ToString() ?? "0";
                    var oldValue = dependentProperty.PropertyValue;

                    // Values are compared as strings, so "10.0" stored against a computed "10"
                    // counts as a change. An equal result is neither written nor propagated, which
                    // ends the chain there.
                    if (oldValue != newValue)
                    {
                        dependentProperty.PropertyValue = newValue;
                        _context.ItemTemplateProperties.Update(dependentProperty);

                        // Each entry records the property's id, name and new and old values.
                        // Entries from deeper levels are appended after their parent's entry.
                        updatedProperties.Add(new
                        {
                            id = dependentProperty.Id,
                            name = dependentProperty.PropertyName,
                            newVal = newValue,
                            oldVal = oldValue
                        });

                        // Recursively update dependents of this property
                        var subDependents = await RecalculateDependentTemplatePropertiesAsync(dependentProperty.Id, alreadyProcessed);
                        updatedProperties.AddRange(subDependents);
                    }
                }
            }
            catch (Exception ex)
            {
                // A calculation that fails to evaluate is logged and skipped; the other
                // calculations in this loop still run, and earlier updates stay tracked.
                _logger.LogWarning(ex, "Failed to recalculate template property {PropertyName} (ID: {PropertyId})",
                    dependentProperty.PropertyName, dependentProperty.Id);
            }
        }

        if (updatedProperties.Count > 0)
        {
            // Saves only when this level changed something. Each recursive call saves its own
            // changes before returning.
            await _context.SaveChangesAsync();
        }

        // Because the id is removed on the way out, a property reached by two separate paths is
        // recalculated on each path. Only a property that is already higher up the current chain
        // is cut off.
        alreadyProcessed.Remove(changedPropertyId);
        return updatedProperties;
    }

    // Build a human-readable formula by replacing {propId} tokens with property names
    internal static string BuildReadableFormula(Flex.Models.PropertyCalculation calc)
    {
        // A null or empty expression yields an empty string.
        if (string.IsNullOrEmpty(calc.Expression)) return "";
        var formula = calc.Expression;
        foreach (var pr in calc.PropertyReferences ?? Enumerable.Empty<Flex.Models.CalculationPropertyReference>())
        {
            // Uses the same {reference Id} placeholders as the recalculation, so "{12} * {13}"
            // reads as, for example, "Cost * Quantity". A reference whose property is not loaded
            // shows as "Unknown".
            var ph = $"{{{pr.Id}}}";
            var propName = pr.ReferencedTemplateProperty?.PropertyName ?? "Unknown";
            formula = formula.Replace(ph, propName);
        }
        return formula;
    }

    // True when the row is flagged neither as unique, misc item, parent item nor sub-unit
    internal static bool IsPlainRow(Dictionary<string, object?> r)
    {
        // A missing key or a null value counts as false. A non-null value that is not a bool makes
        // the cast throw InvalidCastException.
        return !(bool)(r.GetValueOrDefault("isUnique") ?? false)
            && !(bool)(r.GetValueOrDefault("isMiscItem") ?? false)
            && !(bool)(r.GetValueOrDefault("isParentItem") ?? false)
            && !(bool)(r.GetValueOrDefault("isSubUnit") ?? false);
    }

    // Parse a JSON array of int from a string
    internal static List<int>? ParsePreferredLocationIds(string? json)
    {
        // Null or empty input returns null.
        if (string.IsNullOrEmpty(json)) return null;
        // For example, "[3,7]" gives a list of 3 and 7. Malformed JSON, or an array holding
        // non-integers, returns null instead of throwing, and the JSON literal null also yields
        // null.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json); } catch { return null; }
    }
}
