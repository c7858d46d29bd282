/*
 * Helpers for the calculations controller that find a named property on an ancestor of an item,
 * build the calculation editor view model, and log expression changes to action history. Every
 * database lookup is limited to the signed-in user's organization. FindPropertyAsync walks parent
 * links upward with one query per level and then matches ancestors against the requested path.
 * LoadAvailableItemsAsync fills the editor model and passes it to LoadAvailablePropertiesAsync to
 * finish it.
 */
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Data;

using Flex.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageInventory")]
    public partial class CalculationsController : Controller
    {
        /// <summary>
        /// Only ancestors are searched, never the starting item itself; returns null when there is
        /// no user, no ancestor matches itemPath, or no matching ancestor has the property.
        /// </summary>
        private async Task<ItemProperty?> FindPropertyAsync(int fromItemId, string propertyName, string? itemPath = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return null;

            // Find the starting item
            var currentItem = await _context.Items
                .FirstOrDefaultAsync(i => i.Id == fromItemId && i.OrganizationId == user.OrganizationId);

            // Build ancestor chain (parents of the starting item)
            var ancestors = new List<Item>();
            // The loop stops at an item with no parent, or when a parent cannot be found within
            // the user's organization.
            while (currentItem != null && currentItem.ParentItemId.HasValue)
            {
                currentItem = await _context.Items
                    .FirstOrDefaultAsync(i => i.Id == currentItem.ParentItemId && i.OrganizationId == user.OrganizationId);
                if (currentItem != null)
                {
                    ancestors.Add(currentItem);
                }
            }

            // Exact path resolution across ancestors (e.g., "Items1.Stock")
            for (int idx = 0; idx < ancestors.Count; idx++)
            {
                var parent = ancestors[idx];
                // Ancestors are stored nearest first, so for [Items1, Root] index 0 gives "Items1"
                // and index 1 gives "Root.Items1", with ancestors[idx] as the path's first
                // segment.
                var path = string.Join(".", ancestors.Take(idx + 1).Reverse().Select(p => p.Name));
                // A bare ancestor name also matches, and nearer ancestors are tried first.
                if (path == itemPath || parent.Name == itemPath)
                {
                    var exact = await _context.ItemProperties
                        .Include(p => p.Item)
                        .FirstOrDefaultAsync(p => p.ItemId == parent.Id &&
                                                  p.PropertyName == propertyName &&
                                                  p.Item.OrganizationId == user.OrganizationId);
                    // If a matching ancestor lacks the property, the search continues with farther
                    // ancestors.
                    if (exact != null) return exact;
                }
            }

            return null;
        }

        private async Task<CalculationEditorViewModel> LoadAvailableItemsAsync(PropertyCalculation calculation)
        {
            var displayExpression = await _calculationService.BuildDisplayExpressionAsync(calculation);

            // Load available items for the dropdown
            var user = await _userManager.GetUserAsync(User);
            // ItemId and the property ids fall back to 0 when missing, and the expression shown is
            // the display form from the calculation service, not the stored one.
            var model = new CalculationEditorViewModel
            {
                CalculationId = calculation.Id,
                Id = calculation.Id,
                ItemId = calculation.Property?.ItemId ?? 0,
                PropertyId = calculation.ItemPropertyId ?? 0,
                ItemPropertyId = calculation.ItemPropertyId ?? 0,
                Name = calculation.Property.PropertyName,
                PropertyName = calculation.Property.PropertyName,
                Expression = displayExpression,
                Priority = calculation.Priority,
                Enabled = calculation.IsEnabled,
                IsEnabled = calculation.IsEnabled
            };

            // Lists non-deleted items in the organization, sorted by name, each carrying its id,
            // name and property count.
            model.Items = await _context.Items
                .Where(i => !i.IsDeleted && i.OrganizationId == user.OrganizationId)
                .Include(i => i.Properties)
                .Select(i => new
                {
                    i.Id,
                    i.Name,
                    PropertyCount = i.Properties != null ? i.Properties.Count : 0
                })
                .OrderBy(i => i.Name)
                .ToListAsync();

            return await LoadAvailablePropertiesAsync(model);
        }

        private async Task RecordExpressionActionAsync(PropertyCalculation calculation, string previousExpression, string newExpression)
        {
            // Nothing is recorded when the calculation has no property or that property has no
            // item id.
            if (calculation.Property?.ItemId == null) return;
            // Null expressions are stored as empty strings, and the details JSON holds the
            // property name and calculation id.
            await _actionHistoryService.RecordActionAsync(
                calculation.Property.ItemId.Value,
                ActionType.CalculationChange,
                $"Updated calculation expression for {calculation.Property.PropertyName}",
                previousExpression ?? string.Empty,
                newExpression ?? string.Empty,
                System.Text.Json.JsonSerializer.Serialize(new { PropertyName = calculation.Property.PropertyName, CalculationId = calculation.Id })
            );
        }
    }
}
