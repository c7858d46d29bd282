/*
 * Serves the item-template screens and JSON endpoints for draft creation and finalizing, single
 * and bulk deletion, pricing-property updates, and similar-item relationships. Most actions first
 * resolve the signed-in user through _userManager and limit their queries to that user's
 * OrganizationId. Deletion takes two requests: a GET or first POST builds a confirmation view with
 * item counts, and the confirmed POST hands the work to _itemTemplateService. That POST then
 * reports the outcome through TempData and a redirect. Similarity actions check ownership against
 * the database and then call _similarItemService, turning InvalidOperationException into 400 and
 * any other exception into 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Permissions;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    #region Draft Template Management

    /// <summary>
    /// Create or get a draft template for the current user
    /// </summary>
    [HttpPost]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> CreateOrGetDraft([FromBody] CreateDraftTemplateRequest request)
    {
        // GetUserAsync returns null when the principal does not match a stored user, so the action
        // answers 401 before it reads request data.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // The service decides whether an existing draft is reused or a new one is created. The
        // request-abort token lets it stop work if the client disconnects.
        var result = await _itemTemplateService.CreateOrGetDraftAsync(request, user, HttpContext.RequestAborted);

        // An existing draft is returned without costPropertyId and unitPricePropertyId. Only a
        // newly created draft reports those two ids.
        if (result.IsExisting)
        {
            return Ok(new
            {
                templateId = result.TemplateId,
                name = result.Name,
                description = result.Description,
                categoryId = result.CategoryId,
                isExisting = true
            });
        }

        return Ok(new
        {
            templateId = result.TemplateId,
            name = result.Name,
            description = result.Description,
            categoryId = result.CategoryId,
            costPropertyId = result.CostPropertyId,
            unitPricePropertyId = result.UnitPricePropertyId,
            isExisting = false
        });
    }

    /// <summary>
    /// Finalize a draft template by updating its name and marking it as complete
    /// </summary>
    [HttpPost]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> FinalizeDraft([FromBody] FinalizeDraftRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // The IsDraft filter means an already finalized template, or one from another
        // organization, gives 404 instead of being finalized again.
        var template = await _context.ItemTemplates
            .Include(t => t.Properties)
            .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.OrganizationId == user.OrganizationId && t.IsDraft);

        if (template == null)
        {
            return NotFound("Draft template not found");
        }

        // Validate name is provided (either in request or already exists)
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            // A blank request name is accepted only when the stored name is non-blank and is not
            // the placeholder. For example, a stored "Untitled Template" with request Name ""
            // returns 400, while a stored "Pump" keeps "Pump".
            if (string.IsNullOrWhiteSpace(template.Name) || template.Name == "Untitled Template")
            {
                return BadRequest("Template name is required");
            }
        }
        else
        {
            template.Name = request.Name;
        }

        // Update other fields if provided
        if (request.Description != null)
        {
            // Null leaves the description unchanged, but an empty string is not null, so it clears
            // the description.
            template.Description = request.Description;
        }

        if (request.CategoryId.HasValue)
        {
            template.CategoryId = request.CategoryId;
        }

        // Clearing IsDraft takes the template out of the set the query above matches, so a repeat
        // call with the same id returns 404.
        template.IsDraft = false;
        template.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        _logger.LogInformation("Finalized draft template {Id} with name '{Name}'", template.Id, template.Name);

        // redirectUrl points the client to this controller's Details action for the finalized
        // template.
        return Ok(new
        {
            success = true,
            templateId = template.Id,
            redirectUrl = Url.Action("Details", new { id = template.Id })
        });
    }

    #endregion

    #region Delete Operations

    /// <summary>
    /// Delete item template with confirmation page
    /// </summary>
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);

        // Category, Categories and Properties are loaded so the confirmation view can show them
        // without further queries.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Category)
            .Include(it => it.Categories)
            .Include(it => it.Properties)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

        if (itemTemplate == null)
        {
            return NotFound();
        }

        // The counts and name samples come from separate queries. A name list is queried only when
        // its count is above zero, otherwise it keeps the view model's default.
        var viewModel = new DeleteItemTemplateViewModel
        {
            ItemTemplate = itemTemplate
        };

        // Count active items that would be cascade deleted
        viewModel.ActiveItemsCount = await _context.Items
            .Where(i => !i.IsDeleted && i.TemplateId == itemTemplate.Id && i.OrganizationId == user.OrganizationId)
            .CountAsync();

        // Count soft-deleted items that would be permanently deleted
        viewModel.DeletedItemsCount = await _context.Items
            .Where(i => i.IsDeleted && i.TemplateId == itemTemplate.Id && i.OrganizationId == user.OrganizationId)
            .CountAsync();

        // Get sample items for display
        if (viewModel.ActiveItemsCount > 0)
        {
            // Only a sample is shown. With 25 active items, ActiveItemsCount is 25 but
            // ActiveItemNames holds the first ten names in alphabetical order.
            viewModel.ActiveItemNames = await _context.Items
                .Where(i => !i.IsDeleted && i.TemplateId == itemTemplate.Id && i.OrganizationId == user.OrganizationId)
                .OrderBy(i => i.Name)
                .Take(10)
                .Select(i => i.Name)
                .ToListAsync();
        }

        if (viewModel.DeletedItemsCount > 0)
        {
            viewModel.DeletedItemNames = await _context.Items
                .Where(i => i.IsDeleted && i.TemplateId == itemTemplate.Id && i.OrganizationId == user.OrganizationId)
                .OrderBy(i => i.Name)
                .Take(10)
                .Select(i => i.Name)
                .ToListAsync();
        }

        // IsCalculated is true when the property has a non-null Calculations collection with at
        // least one entry.
        viewModel.Properties = itemTemplate.Properties.Select(p => new ItemPropertyViewModel
        {
            PropertyName = p.PropertyName,
            PropertyValue = p.PropertyValue,
            IsCalculated = p.Calculations != null && p.Calculations.Any()
        }).ToList();

        return View(viewModel);
    }
    /// <summary>
    /// Delete item template
    /// </summary>
    [HttpPost]
    [ActionName("Delete")]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> DeleteConfirmed(int id, bool cascadeDelete = false)
    {
        var user = await _userManager.GetUserAsync(User);

        // cascadeDelete comes from the confirmation form and defaults to false when the field is
        // missing. The service decides the outcome.
        var result = await _itemTemplateService.DeleteAsync(id, cascadeDelete, user, HttpContext.RequestAborted);

        switch (result.Outcome)
        {
            case DeleteTemplateOutcome.NotFound:
                return NotFound();
            // RequiresCascade and Error both send the user back to the confirmation page with the
            // message, so the form can be resubmitted, for example with cascade enabled.
            case DeleteTemplateOutcome.RequiresCascade:
            case DeleteTemplateOutcome.Error:
                TempData["ErrorMessage"] = result.Message;
                return RedirectToAction(nameof(Delete), new { id });
            // Any outcome other than NotFound, RequiresCascade or Error counts as success and
            // returns to the list.
            default:
                TempData["SuccessMessage"] = result.Message;
                return RedirectToAction(nameof(Index));
        }
    }

    /// <summary>
    /// Synchronous existence check by id alone, with no organization filter.
    /// </summary>
    private bool ItemTemplateExists(int id)
    {
        return _context.ItemTemplates.Any(e => e.Id == id);
    }

    /// <summary>
    /// Bulk delete multiple item templates
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> BulkDelete(List<int> selectedIds)
    {
        // A null or empty selection never reaches the database.
        if (selectedIds == null || !selectedIds.Any())
        {
            TempData["ErrorMessage"] = "No templates selected for deletion.";
            return RedirectToAction(nameof(Index));
        }

        var user = await _userManager.GetUserAsync(User);

        // Ids that do not exist or belong to another organization are dropped here without notice.
        // SelectedIds below still keeps the list exactly as posted: posting [3, 7] where only 3
        // matches gives one summary but SelectedIds [3, 7].
        var itemTemplates = await _context.ItemTemplates
            .Include(t => t.Category)
            .Where(t => selectedIds.Contains(t.Id) && t.OrganizationId == user.OrganizationId)
            .ToListAsync();

        if (!itemTemplates.Any())
        {
            TempData["ErrorMessage"] = "No valid templates found for deletion.";
            return RedirectToAction(nameof(Index));
        }

        var viewModel = new BulkDeleteItemTemplatesViewModel
        {
            SelectedIds = selectedIds
        };

        // Calculate statistics for each template
        foreach (var template in itemTemplates)
        {
            // Two count queries run per template, one after the other, so N selected templates
            // cost 2N round trips.
            var activeCount = await _context.Items
                .Where(i => !i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                .CountAsync();

            var deletedCount = await _context.Items
                .Where(i => i.IsDeleted && i.TemplateId == template.Id && i.OrganizationId == user.OrganizationId)
                .CountAsync();

            viewModel.Templates.Add(new ItemTemplateSummary
            {
                Id = template.Id,
                Name = template.Name,
                CategoryName = template.Category?.Name,
                ActiveItemsCount = activeCount,
                DeletedItemsCount = deletedCount
            });

            // Each template's counts are stored three ways: in its summary row, in the per-id
            // dictionaries, and in the running totals. Template A with 2 active and 1 deleted plus
            // B with 0 and 4 gives totals of 2 and 5.
            viewModel.ActiveItemsPerTemplate[template.Id] = activeCount;
            viewModel.DeletedItemsPerTemplate[template.Id] = deletedCount;

            viewModel.TotalActiveItems += activeCount;
            viewModel.TotalDeletedItems += deletedCount;
        }

        return View(viewModel);
    }

    /// <summary>
    /// Bulk delete confirmed action
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> BulkDeleteConfirmed(List<int> selectedIds, bool cascadeDelete = false)
    {
        var user = await _userManager.GetUserAsync(User);
        // The posted ids go to the service unchanged. Filtering and cascade handling happen there.
        var result = await _itemTemplateService.BulkDeleteAsync(selectedIds, cascadeDelete, user, HttpContext.RequestAborted);

        // Success and Warning each have their own TempData key. Any other outcome is shown as an
        // error, and every branch redirects to Index.
        switch (result.Outcome)
        {
            case BulkDeleteTemplatesOutcome.Success:
                TempData["SuccessMessage"] = result.Message;
                break;
            case BulkDeleteTemplatesOutcome.Warning:
                TempData["WarningMessage"] = result.Message;
                break;
            default:
                TempData["ErrorMessage"] = result.Message;
                break;
        }

        return RedirectToAction(nameof(Index));
    }

    #endregion

    #region API Methods

    /// <summary>
    /// API endpoint to update pricing properties from embed functionality
    /// </summary>
    [HttpPost("api/ItemTemplates/UpdatePricingProperties")]
    [Authorize(Policy = AuthorizationPolicies.ManageTemplates)]
    public async Task<IActionResult> UpdatePricingProperties([FromBody] UpdatePricingPropertiesRequest request)
    {
        // The try covers lookup, parsing and saving, so any exception, including a bad DataType
        // string, becomes a 500 response with a logged error.
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .FirstOrDefaultAsync(it => it.Id == request.ItemTemplateId && it.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return NotFound(new { error = "Item template not found" });
            }

            // Update properties
            foreach (var prop in request.Properties)
            {
                // Names are matched case-insensitively, so an incoming "cost" updates a stored
                // "Cost" and keeps the stored spelling.
                var existingProp = itemTemplate.Properties.FirstOrDefault(p =>
                    p.PropertyName.Equals(prop.Name, StringComparison.OrdinalIgnoreCase));

                if (existingProp != null)
                {
                    existingProp.PropertyValue = prop.Value;
                    // Enum.Parse is case-sensitive in this overload. It throws ArgumentException
                    // for an unknown name, which the catch below reports as 500.
                    existingProp.DataType = Enum.Parse<PropertyDataType>(prop.DataType);
                }
                else
                {
                    // Create new property
                    var newProperty = new ItemTemplateProperty
                    {
                        ItemTemplateId = itemTemplate.Id,
                        PropertyName = prop.Name,
                        PropertyValue = prop.Value,
                        DataType = Enum.Parse<PropertyDataType>(prop.DataType)
                    };
                    // The new property is added through the DbSet with its foreign key set, rather
                    // than through itemTemplate.Properties. It is inserted by the same
                    // SaveChangesAsync as the updates.
                    _context.ItemTemplateProperties.Add(newProperty);
                }
            }

            // A single save commits every update and insert from the loop together. If it throws,
            // the catch below reports failure.
            await _context.SaveChangesAsync();

            return Ok(new { message = "Pricing properties updated successfully" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating pricing properties for template {TemplateId}", request.ItemTemplateId);
            return StatusCode(500, new { error = "An error occurred while updating pricing properties" });
        }
    }

    /// <summary>
    /// API endpoint to get similar items for a given item template
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSimilarItems(int id)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Verify the item template exists and belongs to the user's organization
            var templateExists = await _context.ItemTemplates
                .AnyAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

            if (!templateExists)
            {
                return NotFound(new { error = "Item template not found" });
            }

            // The org check above runs first, so relationships are read only for a template the
            // user's organization owns.
            var similarities = await _similarItemService.GetSimilarityRelationshipsAsync(id);

            // Null-conditional access gives null name or category when the related template or its
            // category is not loaded.
            var result = similarities.Select(s => new
            {
                id = s.Id,
                similarItemTemplateId = s.SimilarItemTemplateId,
                similarItemTemplateName = s.SimilarItemTemplate?.Name,
                similarItemTemplateCategory = s.SimilarItemTemplate?.Category?.Name,
                similarityType = s.SimilarityType,
                similarityScore = s.SimilarityScore,
                notes = s.Notes
            });

            return Json(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting similar items for template {TemplateId}", id);
            return StatusCode(500, new { error = "An error occurred while fetching similar items" });
        }
    }

    /// <summary>
    /// API endpoint to add a similar item relationship
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddSimilarItem([FromBody] AddSimilarItemRequest request)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Verify both templates exist and belong to the user's organization
            var bothTemplatesExist = await _context.ItemTemplates
                .CountAsync(t => (t.Id == request.ItemTemplateId || t.Id == request.SimilarItemTemplateId) &&
                                t.OrganizationId == user.OrganizationId) == (request.ItemTemplateId == request.SimilarItemTemplateId ? 1 : 2);

            // The count is compared with the number of distinct ids. Ids 4 and 9 both in the
            // organization give 2 == 2. If 9 belongs elsewhere the count is 1 and the result is
            // 404. A self-pair 4 and 4 expects 1.
            if (!bothTemplatesExist)
            {
                return NotFound(new { success = false, message = "Item template not found" });
            }

            // The user's Email is passed as the acting identity, and IsBidirectional is forwarded
            // unchanged to the service.
            await _similarItemService.AddSimilarityAsync(
                request.ItemTemplateId,
                request.SimilarItemTemplateId,
                request.SimilarityType,
                request.SimilarityScore,
                request.Notes,
                user.Email,
                request.IsBidirectional
            );

            return Json(new { success = true, message = "Similar item added successfully" });
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException from the service is treated as a client error, and its
            // message is returned as-is in the 400 body.
            return BadRequest(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding similar item");
            return StatusCode(500, new { success = false, message = "An error occurred while adding the similar item" });
        }
    }

    /// <summary>
    /// API endpoint to update similar item type
    /// </summary>
    [HttpPut]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateSimilarItem([FromBody] UpdateSimilarItemRequest request)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Verify the similarity relationship exists and belongs to the user's organization
            var relationshipExists = await _context.ItemTemplateSimilarities
                .AnyAsync(s => s.Id == request.SimilarityId &&
                              s.ItemTemplate.OrganizationId == user.OrganizationId);

            if (!relationshipExists)
            {
                return NotFound(new { success = false, message = "Similarity not found" });
            }

            // user is already known to be non-null here, so the user's Id is passed. This differs
            // from AddSimilarItem, which passes Email.
            await _similarItemService.UpdateSimilarityAsync(
                request.SimilarityId,
                request.SimilarityType,
                request.SimilarityScore,
                request.Notes,
                user?.Id ?? "system"
            );

            return Json(new { success = true, message = "Similarity type updated successfully" });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating similar item");
            return StatusCode(500, new { success = false, message = "An error occurred while updating the similar item" });
        }
    }

    /// <summary>
    /// API endpoint to remove a similar item relationship
    /// </summary>
    [HttpDelete]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RemoveSimilarItem(int itemTemplateId, int similarItemTemplateId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Verify the first template exists and belongs to the user's organization
            var templateExists = await _context.ItemTemplates
                .AnyAsync(t => t.Id == itemTemplateId && t.OrganizationId == user.OrganizationId);

            // Ownership is checked on itemTemplateId. similarItemTemplateId goes to the service
            // without its own lookup.
            if (!templateExists)
            {
                return NotFound(new { success = false, message = "Item template not found" });
            }

            await _similarItemService.RemoveSimilarityAsync(itemTemplateId, similarItemTemplateId, true);

            return Json(new { success = true, message = "Similar item removed successfully" });
        }
        catch (InvalidOperationException ex)
        {
            // As in the other similarity endpoints, service-level InvalidOperationException maps
            // to 400 and anything else is logged and mapped to 500.
            return BadRequest(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing similar item");
            return StatusCode(500, new { success = false, message = "An error occurred while removing the similar item" });
        }
    }

    #endregion
}
