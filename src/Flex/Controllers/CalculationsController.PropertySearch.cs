/*
 * Three endpoints of the inventory calculations controller share _context. deleteCalculation
 * clears a property calculation. It removes the calculation's property references and their
 * dependencies and blanks the bound property's value. It removes the calculation row unless
 * auto-saving, logs a history entry when an item is known, and then saves. GetPropertyValue reads
 * one property's stored value. SearchAssetProperties finds properties in a location by item and
 * property name and returns at most 50 of them.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

[Authorize(Policy = "ManageInventory")]
public partial class CalculationsController : Controller
{
	[HttpPost]
	[ValidateAntiForgeryToken]
	public async Task<IActionResult> deleteCalculation(PropertyCalculation calculation, bool isAutoSave = false,
		string previousExpression = null)
	{
		_logger.LogInformation($"Deleting calculation {calculation.Id} due to empty expression");

		// Remove property references first
		var references = await _context.CalculationPropertyReferences
		                               .Where(r => r.PropertyCalculationId == calculation.Id)
		                               .ToListAsync();

		// References are loaded first. Each reference has its dependencies removed through
		// _dependencyService before the reference rows are marked for removal.
		if (references.Any())
		{
			_logger.LogInformation($"Removing {references.Count} property references for calculation {calculation.Id}");
			foreach (var reference in references)
			{
				// Awaited one at a time, so dependencies are removed in the same order as the
				// loaded references.
				await _dependencyService.RemoveDependenciesForPropertyReferenceAsync(reference.Id);
			}

			_context.CalculationPropertyReferences.RemoveRange(references);
		}

		// Clear the property value
		if (calculation.Property != null)
		{
			// The calculation comes from model binding, so its Property is not yet tracked by
			// _context.
			calculation.Property.PropertyValue = string.Empty;
			_context.ItemProperties.Attach(calculation.Property);
			// Attaching and then flagging only PropertyValue as modified makes the save write the
			// blanked value for this existing property.
			_context.Entry(calculation.Property).Property(p => p.PropertyValue).IsModified = true;
		}

		// Only remove if this is not an auto-save operation
		// For auto-save, we'll keep the object until explicitly deleted in the UI
		if (!isAutoSave)
		{
			// When isAutoSave is true the calculation row is kept, but its references and the
			// property value are still cleared above.
			_context.PropertyCalculations.Remove(calculation);
		}

		// History is recorded only when the bound property has an ItemId. A null
		// previousExpression is stored as an empty string.
		if (calculation.Property?.ItemId != null)
		{
			await _actionHistoryService.RecordActionAsync(
			                                              calculation.Property.ItemId.Value,
			                                              ActionType.CalculationRemoved,
			                                              $"Deleted calculation for {calculation.Property.PropertyName} (empty expression)",
			                                              previousExpression ?? "",
			                                              "",
			                                              JsonSerializer.Serialize(new
			                                              {
				                                              PropertyName = calculation.Property?.PropertyName,
				                                              CalculationId = calculation.Id,
				                                              Action = "Deleted"
			                                              })
			                                             );
		}

		// This single save commits the reference removals, the property value change and, when not
		// auto-saving, the calculation removal.
		await _context.SaveChangesAsync();

		// The response reports deleted = true on both the auto-save and the normal path.
		return Json(new
		{
			success = true,
			calculationId = calculation.Id,
			message = "Calculation removed due to empty expression",
			deleted = true
		});
	}

	[HttpGet]
	[ValidateAntiForgeryToken]
	public async Task<IActionResult> GetPropertyValue([FromQuery] int propertyId)
	{
		var property = await _context.ItemProperties
		                             .Include(ip => ip.Item)
		                             .Where(ip => ip.Id == propertyId)
		                             .AsNoTracking()
		                             .FirstOrDefaultAsync();

		// A missing property or a null value both give the string "0". An empty string value is
		// returned as it is.
		return Json(new { value = property?.PropertyValue ?? "0" });
	}

	[HttpPost]
	[ValidateAntiForgeryToken]
	public async Task<IActionResult> SearchAssetProperties(
		[FromBody] SearchAssetsRequest request)
	{
		JSON.Warn($"SearchAssetProperties: {JsonSerializer.Serialize(request, JSON.PrettyOptions)}");

		// Start with all item properties in this location
		var baseQuery = _context.ItemProperties
		                        .Include(ip => ip.Item)
		                        .Where(ip => ip.Item.LocationId == request.LocationId);

		// Include item names in property names for searching
		var queryWithNames = baseQuery
		                     .Select(ip => new
		                     {
			                     Property = ip,
			                     SearchName = ip.Item.Name.ToLower() + " " +
			                                  ip.PropertyName.ToLower()
		                     });

		// Apply search filter if provided
		if (!string.IsNullOrWhiteSpace(request.SearchTerm))
		{
			var term = request.SearchTerm.ToLower();
			// Both the term and SearchName are lower-cased, so matching ignores case. Because
			// SearchName is the item name, a space, then the property name, a term such as "pump
			// flow" matches item "Pump" with property "Flow".
			queryWithNames = queryWithNames.Where(x => x.SearchName.Contains(term));
		}

		// Finally execute the query and convert to the expected format
		var results = await queryWithNames
		                    .Take(50) // Limit results for performance
		                    .Select(x => new
		                    {
			                    id = x.Property.Id,
			                    propertyName = x.Property.PropertyName,
			                    value = x.Property.PropertyValue,
			                    itemId = x.Property.ItemId,
			                    itemName = x.Property.Item.Name
		                    })
		                    .AsNoTracking()
		                    .ToListAsync();

		// success is always true. If nothing matches, properties is an empty list, and it never
		// holds more than 50 entries.
		return Json(new
		{
			success = true,
			properties = results
		});
	}
}
