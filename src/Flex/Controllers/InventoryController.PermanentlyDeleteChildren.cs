/*
 * Hard-deletes a list of child items and everything attached to them, depth first. For each child
 * it reloads the full item with query filters ignored and recurses into its components. It then
 * nulls the template, parent and location links, clears categories and saves. Next it removes
 * property calculations, properties, change logs and transfer-item rows and saves again. Only then
 * is the item itself marked for removal. All work goes through the shared _context, so every save
 * also flushes any other pending changes on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Children are handled one at a time and each is reloaded by Id and OrganizationId, so the
        /// incoming list entries only need those two values.
        /// </summary>
        private async Task PermanentlyDeleteChildrenRecursively(List<Item> children, string userId)
        {
            foreach (var child in children)
            {
                // Get the full child with its components
                var fullChild = await _context.Items
                    .IgnoreQueryFilters() // Ignore soft delete filter to get all children
                    .Include(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                    .Include(i => i.Components)
                    .Include(i => i.Categories)
                    .FirstOrDefaultAsync(i => i.Id == child.Id && i.OrganizationId == child.OrganizationId);

                // A child that no longer exists, or whose OrganizationId does not match, is
                // skipped without error.
                if (fullChild == null) continue;

                // Recursively delete children of this child
                if (fullChild.Components?.Any() == true)
                {
                    // Grandchildren are deleted before this item. ToList iterates a separate list,
                    // since the recursive call nulls each grandchild's ParentItemId and that may
                    // change the tracked Components collection.
                    await PermanentlyDeleteChildrenRecursively(fullChild.Components.ToList(), userId);
                }

                // Clear foreign key references before hard deletion to avoid FK constraint violations
                if (fullChild.TemplateId.HasValue)
                {
                    _logger.LogInformation($"Clearing TemplateId reference for child item {fullChild.Id} before permanent deletion");
                    fullChild.TemplateId = null;
                }

                if (fullChild.ParentItemId.HasValue)
                {
                    _logger.LogInformation($"Clearing ParentItemId reference for child item {fullChild.Id} before permanent deletion");
                    fullChild.ParentItemId = null;
                }

                if (fullChild.Categories?.Any() == true)
                {
                    _logger.LogInformation($"Clearing {fullChild.Categories.Count} category associations for child item {fullChild.Id} before permanent deletion");
                    fullChild.Categories.Clear();
                }

                if (fullChild.LocationId.HasValue)
                {
                    _logger.LogInformation($"Clearing LocationId reference for child item {fullChild.Id} before permanent deletion");
                    fullChild.LocationId = null;
                }

                // This save writes the cleared links before any row is removed, so the item no
                // longer points at a template, parent, location or categories when it is deleted.
                await _context.SaveChangesAsync();

                // Hard delete properties and their calculations
                if (fullChild.Properties?.Any() == true)
                {
                    foreach (var property in fullChild.Properties.ToList())
                    {
                        // Calculations are queried by ItemPropertyId instead of being read from
                        // the included Calculations. They are then removed in the same save as
                        // their property.
                        var calculations = await _context.PropertyCalculations
                            .Where(c => c.ItemPropertyId == property.Id)
                            .ToListAsync();
                            
                        if (calculations.Any())
                        {
                            _context.PropertyCalculations.RemoveRange(calculations);
                        }
                        
                        _context.ItemProperties.Remove(property);
                    }
                }

                // Hard delete change logs for the child item
                var childLogs = await _context.ItemChangeLogs
                    .Where(c => c.ItemId == fullChild.Id)
                    .ToListAsync();
                    
                if (childLogs.Any())
                {
                    _context.ItemChangeLogs.RemoveRange(childLogs);
                }

                // Hard delete location transfer items for the child item
                var childTransferItems = await _context.LocationTransferItems
                    .Where(t => t.ItemId == fullChild.Id)
                    .ToListAsync();
                    
                if (childTransferItems.Any())
                {
                    _context.LocationTransferItems.RemoveRange(childTransferItems);
                }

                // Dependent rows are deleted here, before the item row is marked for removal.
                await _context.SaveChangesAsync();

                // Hard delete the child item itself
                _context.Items.Remove(fullChild);

                _logger.LogInformation($"Permanently deleted child item {fullChild.Id} ({fullChild.Name})");
            }
            // Flushes the removal of the last child. Each earlier child's removal is written by
            // the next iteration's first save. With an empty list, this saves only whatever is
            // already pending on the context.
            await _context.SaveChangesAsync();
        }
    }
}
