using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Flex.Areas.Identity.Data.Data;
using Flex.Entities;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Requests;
using Flex.ViewModels.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using DependencyType = Flex.Models.DependencyType;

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

		if (references.Any())
		{
			_logger.LogInformation($"Removing {references.Count} property references for calculation {calculation.Id}");
			foreach (var reference in references)
			{
				await _dependencyService.RemoveDependenciesForPropertyReferenceAsync(reference.Id);
			}

			_context.CalculationPropertyReferences.RemoveRange(references);
		}

		// Clear the property value
		if (calculation.Property != null)
		{
			calculation.Property.PropertyValue = string.Empty;
			_context.ItemProperties.Update(calculation.Property);
		}

		// Only remove if this is not an auto-save operation
		// For auto-save, we'll keep the object until explicitly deleted in the UI
		if (!isAutoSave)
		{
			_context.PropertyCalculations.Remove(calculation);
		}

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

		await _context.SaveChangesAsync();

		return Json(new
		{
			success = true,
			calculationId = calculation.Id,
			message = "Calculation removed due to empty expression",
			deleted = true
		});
	}

	[HttpPost]
	[ValidateAntiForgeryToken]
	public async Task<IActionResult> FindPropertyByName([FromBody] FindPropertyByNameRequest request)
	{
		JSON.Warn($"FindPropertyByName: {JsonSerializer.Serialize(request, JSON.PrettyOptions)}");

		try
		{
			// First, check if there's an ItemProperty
			var resultItemProperty =
					await _context.ItemProperties
					              .Include(ip => ip.Item)
					              .Where(ip =>
						                     ip.PropertyName == request.PropertyName &&
						                     ip.Item.LocationId == request.LocationId)
					              .AsNoTracking()
					              .Select(ip => new
					              {
						              id = ip.Id,
						              propertyName = ip.PropertyName,
						              value = ip.PropertyValue,
						              itemId = ip.ItemId,
						              itemName = ip.Item.Name
					              })
					              .FirstOrDefaultAsync();

			if (resultItemProperty != null)
			{
				return Json(new
				{
					found = true,
					type = "property",
					property = resultItemProperty
				});
			}

			// Then check for PMT calculation results by name using LINQ instead of raw SQL
			var pmtPropertyRefs = await _context.PropertyReferences
			                                    .Where(pr =>
				                                           pr.ReferenceType == "CALCULATION_RESULT" &&
				                                           pr.ReferenceName == request.PropertyName)
			                                    .ToListAsync();

			if (pmtPropertyRefs.Any())
			{
				var propertyCalcIds = pmtPropertyRefs.Select(pr => pr.PropertyCalculationId).ToList();

				// Join with PropertyCalculations to get ItemProperty IDs
				var propertyIdsFromCalcs = await _context.PropertyCalculations
				                                         .Where(pc => propertyCalcIds.Contains(pc.Id))
				                                         .Select(pc => pc.PropertyId)
				                                         .Distinct()
				                                         .ToListAsync();

				// Get ItemProperty details for these property IDs, but only for items in the specified location
				var filteredProperties = await _context.ItemProperties
				                                       .Include(ip => ip.Item)
				                                       .Where(ip =>
					                                              propertyIdsFromCalcs.Contains(ip.Id) &&
					                                              ip.Item.LocationId == request.LocationId)
				                                       .AsNoTracking()
				                                       .Select(ip => new
				                                       {
					                                       id = ip.Id,
					                                       propertyName = ip.PropertyName,
					                                       value = ip.PropertyValue,
					                                       itemId = ip.ItemId,
					                                       itemName = ip.Item.Name
				                                       })
				                                       .ToListAsync();

				if (filteredProperties.Any())
				{
					if (filteredProperties.Count == 1)
					{
						// Single result - return as before
						return Json(new
						{
							found = true,
							type = "calculation",
							property = filteredProperties[0]
						});
					}
					else
					{
						// Multiple results - return as assets
						return Json(new
						{
							found = true,
							type = "calculation",
							assets = filteredProperties
						});
					}
				}
			}

			// Finally, look for items with matching locationData that contain the requested property in their data
			var allItems =
					await _context.Items
					              .Where(i => i.LocationId == request.LocationId)
					              .AsNoTracking()
					              .ToListAsync();

			// Find items that have the property in locationData
			var foundAssets = allItems
			                  .Select(i =>
			                  {
				                  var data = i.GetLocationData();
				                  return new
				                  {
					                  Item = i,
					                  HasProperty = data.ContainsKey(request.PropertyName)
				                  };
			                  })
			                  .Where(x => x.HasProperty)
			                  .Select(x => new
			                  {
				                  id = 0, // No property ID for virtual properties from location data
				                  propertyName = request.PropertyName,
				                  value = x.Item.GetLocationData()[request.PropertyName],
				                  itemId = x.Item.Id,
				                  itemName = x.Item.Name,
				                  isVirtual = true
			                  })
			                  .ToList();

			if (foundAssets.Any())
			{
				// Single result - return in standard format for backward compatibility
				if (foundAssets.Count == 1)
				{
					return Json(new
					{
						found = true,
						type = "virtual",
						property = foundAssets[0]
					});
				}
				else
				{
					// Multiple results - return as assets
					return Json(new
					{
						found = true,
						type = "virtual",
						assets = foundAssets
					});
				}
			}

			// No result found
			return Json(new
			{
				found = false,
				propertyName = request.PropertyName,
				locationId = request.LocationId
			});
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Error finding property {request.PropertyName} in location {request.LocationId}");
			return Json(new
			{
				found = false,
				error = ex.Message,
				propertyName = request.PropertyName,
				locationId = request.LocationId
			});
		}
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

		return Json(new
		{
			success = true,
			properties = results
		});
	}
}
