using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.Services.Calculations;
using Flex.Services.Calculations.AST;
using Flex.ViewModels;
using Flex.ViewModels.Requests;
using Flex.ViewModels.Responses;
using Flex.ViewModels.Responses.Edit;
using Flex.ViewModels.Responses.Assembly;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Data;

using Flex.Helpers;
using System.ComponentModel.DataAnnotations;
using Flex.Services.Calculations.Ast;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageInventory")]
    public partial class CalculationsController : Controller
    {
        /// <summary>
        /// Resolves a property only on an ancestor of the starting item, never on the item itself,
        /// and only within the caller's organization. Returns null when there is no signed-in user,
        /// no match, or itemPath is null.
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
            // Each step costs one query; the loop ends at a root or when a parent is missing or
            // belongs to another organization.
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
                // Path runs from the matched ancestor down to the immediate parent, so for
                // grandparent "Items1" and parent "Stock" the candidates are "Stock" at index 0
                // and "Items1.Stock" at index 1.
                var path = string.Join(".", ancestors.Take(idx + 1).Reverse().Select(p => p.Name));
                // A bare ancestor name also matches, so the nearest ancestor with that name wins
                // before any farther one.
                if (path == itemPath || parent.Name == itemPath)
                {
                    var exact = await _context.ItemProperties
                        .Include(p => p.Item)
                        .FirstOrDefaultAsync(p => p.ItemId == parent.Id &&
                                                  p.PropertyName == propertyName &&
                                                  p.Item.OrganizationId == user.OrganizationId);
                    // If the matched ancestor lacks the property, the search keeps climbing, so a
                    // farther ancestor with a matching path can still supply it.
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

            // Only non-deleted items of the user's organization are listed, sorted by name for the
            // dropdown.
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

            // The view model is completed by LoadAvailablePropertiesAsync before it is returned.
            return await LoadAvailablePropertiesAsync(model);
        }

        private async Task RecordExpressionActionAsync(PropertyCalculation calculation, string previousExpression, string newExpression)
        {
            // Without an owning item there is nothing to attach history to, so the change goes
            // unrecorded.
            if (calculation.Property?.ItemId == null) return;
            await _actionHistoryService.RecordActionAsync(
                calculation.Property.ItemId.Value,
                ActionType.UpdatedFormula,
                $"Updated calculation expression for {calculation.Property.PropertyName}",
                previousExpression ?? string.Empty,
                newExpression ?? string.Empty,
                System.Text.Json.JsonSerializer.Serialize(new { PropertyName = calculation.Property.PropertyName, CalculationId = calculation.Id })
            );
        }

        /// <summary>
        /// Removes a property reference (variable) from a calculation expression.
        /// This is intended to make variables consistently "go away" as long as the user
        /// selected the same property instance that was inserted into the expression.
        /// </summary>
        [HttpPost("Calculations/RemovePropertyReference")]
        public async Task<IActionResult> RemovePropertyReference([FromBody] RemovePropertyReferenceRequest request)
        {
            if (request == null) return BadRequest("Invalid request payload.");

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Resolve calculation with tenant scoping (calculation -> property -> item -> org)
            var calculation = await _context.PropertyCalculations
                .Include(c => c.Property)
                    .ThenInclude(p => p.Item)
                .FirstOrDefaultAsync(c => c.Id == request.CalculationId &&
                                          c.Property != null &&
                                          c.Property.Item != null &&
                                          c.Property.Item.OrganizationId == user.OrganizationId);

            if (calculation == null) return NotFound();

            // Resolve reference with scoping
            var reference = await _context.CalculationPropertyReferences
                .Include(r => r.ReferencedProperty)
                    .ThenInclude(rp => rp.Item)
                .FirstOrDefaultAsync(r => r.Id == request.ReferenceId &&
                                          r.CalculationId == calculation.Id &&
                                          r.ReferencedProperty != null &&
                                          r.ReferencedProperty.Item != null &&
                                          r.ReferencedProperty.Item.OrganizationId == user.OrganizationId);

            if (reference == null) return NotFound();

            var previousExpression = calculation.Expression ?? string.Empty;

            // 1) Update DB reference rows
            _context.CalculationPropertyReferences.Remove(reference);

            // The reference row is saved before the expression is rewritten, so a failure while
            // parsing or rewriting leaves the row deleted but the expression unchanged.
            await _context.SaveChangesAsync();

            // 2) Update in-memory Expression representation (Reference nodes)
            var ast = CalculationExpressionHelper.ParseExpressionFromJson(calculation.Expression);
            // An empty or unparsable expression becomes a literal 0, so the stored expression is
            // replaced with "0" rather than left as is.
            ast = ast ?? new LiteralNode("0");

            if (request.RemoveFromEnd)
            {
                // With RemoveFromEnd the last reference in collection order is dropped, which may
                // differ from the reference row just deleted.
                var refs = EntityReferenceCollector.Collect(ast).ToList();
                if (refs.Count > 0)
                {
                    var last = refs[refs.Count - 1];
                    // Removal matches on item id and property name, so every occurrence of that
                    // pair is affected by whatever RemoveSpecificReference does with duplicates.
                    ast = RemoveSpecificReference(ast, last.ItemId, last.PropertyName);
                }
            }
            else
            {
                // Here the referenced property's id is passed where the other branch passes an
                // item id.
                ast = RemoveSpecificReference(ast, reference!.ReferencedPropertyId, reference.ReferencedProperty!.PropertyName);
            }

            calculation.Expression = ast.ToJson();
            await _context.SaveChangesAsync();
            // Record action history
            await RecordExpressionActionAsync(calculation, previousExpression, calculation.Expression);

            // ReferenceId and ChipToken are echoed back so the client can match the response to
            // the chip it removed.
            return Ok(new { success = true, expression = calculation.Expression, referenceId = request.ReferenceId, chipToken = request.ChipToken });
        }
    }
}
