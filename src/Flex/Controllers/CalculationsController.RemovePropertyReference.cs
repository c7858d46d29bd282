/*
 * Handles a JSON POST that deletes one property reference from a calculation, scoped to the
 * signed-in user's organization. It loads the reference with its calculation and owning property
 * or template, snapshots the fields it needs, then hands the removal to the calculation service.
 * If the calculation belongs to an item property, it records a history entry. Every outcome,
 * failures included, returns JSON with a success flag rather than an HTTP error status.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Requests;
using Flex.Helpers;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class CalculationsController : Controller
    {
        

        // Remove Property Reference
        [HttpPost]
        public async Task<IActionResult> RemovePropertyReference(
            [FromBody] RemovePropertyReferenceRequest request)
        {
            try
            {
                // A missing user ends the request before any query runs, because the organization
                // filter below needs the user's OrganizationId.
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                    return Json(new { success = false, message = "User not authenticated" });

                // A reference matches only if its calculation's item property or template property
                // belongs to the user's organization. A reference owned by another organization is
                // therefore reported as not found, the same as an unknown id. The includes load
                // the names and ids used later for the history entry.
                var reference = await _context.CalculationPropertyReferences
                    .Include(r => r.PropertyCalculation)
                        .ThenInclude(c => c.Property)
                            .ThenInclude(p => p.Item)
                    .Include(r => r.PropertyCalculation)
                        .ThenInclude(c => c.TemplateProperty)
                            .ThenInclude(tp => tp.ItemTemplate)
                    .Include(r => r.ReferencedProperty)
                        .ThenInclude(p => p.Item)
                    .Include(r => r.ReferencedTemplateProperty)
                        .ThenInclude(tp => tp.ItemTemplate)
                    .FirstOrDefaultAsync(r => r.Id == request.ReferenceId &&
                        ((r.PropertyCalculation.Property != null && r.PropertyCalculation.Property.Item.OrganizationId == user.OrganizationId) ||
                         (r.PropertyCalculation.TemplateProperty != null && r.PropertyCalculation.TemplateProperty.ItemTemplate.OrganizationId == user.OrganizationId)));

                if (reference == null)
                    return Json(new { success = false, message = "Property reference not found" });

                // These values are copied before the service call so the history entry keeps the
                // reference's state from before removal, whatever the service changes afterward.
                var previousCalculationExpression = reference.PropertyCalculation.Expression;
                var previousPropertyReference = reference.Id;
                var previousPropertyCalculationId = reference.PropertyCalculationId;
                var previousDirection = reference.Direction.ToString();
                var previousReferencedPropertyId = reference.ReferencedPropertyId;
                var previousOrderIndex = reference.OrderIndex;

                var success = await _calculationService.RemovePropertyReferenceAsync(request.ReferenceId);
                // When the service reports failure, the response returns early and no history is
                // recorded.
                if (!success)
                    return Json(new { success = false, message = "Failed to remove property reference" });

                // Template-property calculations have no Property, so the null-conditional yields
                // null and they get no history entry. The same happens for an item property whose
                // ItemId is null.
                if (reference.PropertyCalculation.Property?.ItemId != null)
                {
                    await _actionHistoryService.RecordActionAsync(
                        reference.PropertyCalculation.Property.ItemId.Value,
                        ActionType.ItemUpdated,
                        $"Removed property reference from calculation for {reference.PropertyCalculation.Property.PropertyName}",
                        previousCalculationExpression ?? "",
                        reference.PropertyCalculation.Expression ?? "",
                        JsonSerializer.Serialize(new
                        {
                            actionType = "RemovePropertyReference",
                            propertyName = reference.PropertyCalculation.Property.PropertyName,
                            previousState = new
                            {
                                referenceId = previousPropertyReference,
                                propertyCalculationId = previousPropertyCalculationId,
                                direction = previousDirection,
                                referencedPropertyId = previousReferencedPropertyId,
                                orderIndex = previousOrderIndex
                            }
                        }));
                }

                // The client receives whatever Expression the loaded calculation holds after the
                // service call.
                return Json(new { success = true, newExpression = reference.PropertyCalculation.Expression });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing property reference");
                // The exception message itself goes back to the caller, and the full exception is
                // logged.
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
