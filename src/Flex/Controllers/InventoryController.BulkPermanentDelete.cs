/*
 * Permanently removes soft-deleted inventory items that belong to the signed-in user's
 * organization, taking the item IDs as one comma-separated form value. The action parses the IDs
 * and, inside a single database transaction, reloads the matching deleted items with their
 * properties and categories. It then detaches any child items that point at them. For each item it
 * clears its foreign keys and deletes dependent rows before removing the item itself. Per-item
 * failures are logged and their pending tracked changes are discarded so later items can proceed.
 * The outcome goes to TempData, and every path except the unauthenticated one redirects to
 * DeletedItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.StaticFiles;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> BulkPermanentDelete(string selectedItems)
        {
            // Blank or whitespace input stops here, before any parsing or database work.
            if (string.IsNullOrWhiteSpace(selectedItems))
            {
                TempData["ErrorMessage"] = "No items were selected for permanent deletion.";
                return RedirectToAction(nameof(DeletedItems));
            }
            
            // Parse item IDs from comma-separated string
            var itemIds = selectedItems.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                     .Select(id => int.TryParse(id, out int itemId) ? itemId : -1)
                                     .Where(id => id != -1)
                                     .ToArray();
                
            // The logged list is already parsed. For "4,abc,,9" the split drops the empty entry,
            // "abc" fails TryParse and maps to -1, and -1 is filtered out, leaving [4, 9]. A
            // literal "-1" in the input is discarded the same way.
            _logger.LogInformation($"BulkPermanentDelete called with {itemIds.Length} item IDs: {string.Join(", ", itemIds)}");
            
            // Reached when every entry was non-numeric, for example ",x,".
            if (!itemIds.Any())
            {
                TempData["ErrorMessage"] = "No valid items were selected for permanent deletion.";
                return RedirectToAction(nameof(DeletedItems));
            }

            // The user's OrganizationId is the only tenant check in the item queries below,
            // because IgnoreQueryFilters switches off every global filter on them.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
                return Challenge();
                
            // Use a transaction for consistency
            using var transaction = await _context.Database.BeginTransactionAsync();
            
            // Every save inside this block is part of the transaction. An exception that escapes
            // the per-item handler lands in the outer catch, which rolls back all of it.
            try
            {
                // Get the items with organization filter - only include deleted items
                var items = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => itemIds.Contains(i.Id) && i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                    .Include(i => i.Properties)
                    .Include(i => i.Categories)
                    .ToListAsync();
                    
                // Update the itemIds array to use the actual found items' IDs
                itemIds = items.Select(i => i.Id).ToArray();
                    
                // itemIds was just narrowed to the items actually found. IDs that do not exist,
                // are not soft-deleted, or belong to another organization drop out, and the child
                // lookup below uses only the narrowed set.
                _logger.LogInformation($"Found {items.Count} deleted items to permanently delete");
                
                // Returning here disposes the transaction without a commit, but nothing has been
                // written yet.
                if (!items.Any())
                {
                    TempData["ErrorMessage"] = "No valid deleted items were found for permanent deletion.";
                    return RedirectToAction(nameof(DeletedItems));
                }

                // Check for any child items that reference these items as parents
                var childItems = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => i.ParentItemId.HasValue && itemIds.Contains(i.ParentItemId.Value) && i.OrganizationId == currentUser.OrganizationId)
                    .Select(i => new { Id = i.Id, ParentItemId = i.ParentItemId })
                    .ToListAsync();

                // Collects the IDs of children whose parent is one of the items being deleted. The
                // children themselves may be active or deleted.
                var problematicChildrenIds = childItems.Where(c => itemIds.Contains(c.ParentItemId.Value))
                                                     .Select(c => c.Id)
                                                     .ToList();

                // If there are children that reference our items as parents, detach them first
                if (problematicChildrenIds.Any())
                {
                    // The earlier query projected an anonymous type, which is not tracked. The
                    // children are loaded again as tracked entities so that nulling ParentItemId
                    // is picked up by SaveChanges.
                    var problematicChildren = await _context.Items
                        .IgnoreQueryFilters()
                        .Where(i => problematicChildrenIds.Contains(i.Id) && i.OrganizationId == currentUser.OrganizationId)
                        .ToListAsync();
                        
                    foreach (var child in problematicChildren)
                    {
                        _logger.LogInformation($"Clearing parent reference for item {child.Id} to avoid constraint violation");
                        child.ParentItemId = null;
                    }
                    // This save runs before any item removal, so no delete hits a parent reference
                    // from a child. A later rollback in the outer catch undoes it.
                    await _context.SaveChangesAsync();
                }
                
                // successCount counts items whose final removal saved. errorMessages holds only a
                // display label "Name (ID: n)" per failed item, and the full error goes to the
                // log.
                var successCount = 0;
                var errorMessages = new List<string>();
                
                // Process in smaller batches to avoid overwhelming the database
                foreach (var batch in items.Chunk(50))
                {
                    // Chunk(50) splits, for example, 120 items into groups of 50, 50 and 20. Each
                    // item still issues its own saves.
                    foreach (var item in batch)
                    {
                        _logger.LogInformation($"Preparing to delete item {item.Id}: {item.Name}");
                        
                        // A failure here affects only this item. Saves already made for it, such
                        // as cleared JobItem links or deleted calculations, stay in the
                        // transaction and are committed with the rest.
                        try
                        {
                            // Temporarily break any self-referential relationships to avoid constraint violations
                            if (item.TemplateId.HasValue)
                            {
                                _logger.LogInformation($"Clearing TemplateId reference for item {item.Id} before permanent deletion");
                                item.TemplateId = null;
                            }
                            
                            if (item.ParentItemId.HasValue)
                            {
                                _logger.LogInformation($"Clearing ParentItemId reference for item {item.Id} before permanent deletion");
                                item.ParentItemId = null;
                            }
                            
                            // Clear category associations
                            if (item.Categories != null && item.Categories.Any())
                            {
                                _logger.LogInformation($"Clearing {item.Categories.Count} category associations for item {item.Id} before permanent deletion");
                                item.Categories.Clear();
                            }
                            
                            // Clear the location reference
                            if (item.LocationId.HasValue)
                            {
                                _logger.LogInformation($"Clearing LocationId reference for item {item.Id} before permanent deletion");
                                item.LocationId = null;
                            }
                            
                            // Writes the nulled TemplateId, ParentItemId and LocationId and the
                            // removed category links before any dependent rows are deleted.
                            await _context.SaveChangesAsync();

                            // Clear any JobItem references to this item
                            var jobItemsWithThisActualItem = await _context.JobItems
                                .Where(ji => ji.ActualItemId == item.Id)
                                .ToListAsync();
                            if (jobItemsWithThisActualItem.Any())
                            {
                                foreach (var jobItem in jobItemsWithThisActualItem)
                                {
                                    // The job item rows are kept; only their link to this item is
                                    // nulled.
                                    jobItem.ActualItemId = null;
                                }
                                // Save immediately to ensure this foreign key constraint is cleared
                                await _context.SaveChangesAsync();
                                _logger.LogInformation($"Cleared {jobItemsWithThisActualItem.Count} JobItem references to item {item.Id}");
                            }
                            
                            // Clear any references to BundleId
                            if (item.BundleId.HasValue)
                            {
                                _logger.LogInformation($"Clearing BundleId reference for item {item.Id} before permanent deletion");
                                item.BundleId = null;
                                // Save immediately to ensure this foreign key constraint is cleared
                                await _context.SaveChangesAsync();
                            }
                            
                            // Handle properties first
                            if (item.Properties != null && item.Properties.Any())
                            {
                                // Iterates a copy so the tracked Properties collection can change
                                // during removal without breaking enumeration.
                                foreach (var property in item.Properties.ToList())
                                {
                                    // First delete any PropertyCalculations that might reference this property
                                    var calculations = await _context.PropertyCalculations
                                        .Where(c => c.ItemPropertyId == property.Id)
                                        .ToListAsync();
                                        
                                    // Calculations are removed and saved per property, so the
                                    // later save that deletes the property does not fail on their
                                    // reference to it.
                                    if (calculations.Any())
                                    {
                                        _context.PropertyCalculations.RemoveRange(calculations);
                                        await _context.SaveChangesAsync();
                                    }
                                    
                                    // Then remove the property
                                    _context.ItemProperties.Remove(property);
                                }
                                
                                // Save after processing all properties
                                await _context.SaveChangesAsync();
                            }
                            
                            // Delete any ItemChangeLogs that reference this item
                            var itemChangeLogs = await _context.ItemChangeLogs.IgnoreQueryFilters() // a soft-deleted item's logs are hidden by the filters
                                .Where(c => c.ItemId == item.Id)
                                .ToListAsync();
                                
                            // The item's change history is deleted outright rather than detached.
                            if (itemChangeLogs.Any())
                            {
                                _context.ItemChangeLogs.RemoveRange(itemChangeLogs);
                                await _context.SaveChangesAsync();
                            }
                            
                            // Delete any LocationTransferItems that reference this item
                            var locationTransferItems = await _context.LocationTransferItems
                                .Where(t => t.ItemId == item.Id)
                                .ToListAsync();
                                
                            // Only the transfer lines for this item are removed; the transfers
                            // themselves are untouched.
                            if (locationTransferItems.Any())
                            {
                                _context.LocationTransferItems.RemoveRange(locationTransferItems);
                                await _context.SaveChangesAsync();
                            }
                            
                            // Remove item from database
                            _context.Items.Remove(item);
                            // The item counts as a success only once this save succeeds.
                            await _context.SaveChangesAsync();
                            
                            _logger.LogInformation($"Successfully deleted item {item.Id}");
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            // Log the full exception with inner details
                            var innerMessage = ex.InnerException?.Message;
                            // When Entity Framework wraps a database error in a DbUpdateException,
                            // the inner exception usually carries the provider's constraint
                            // message, so both messages are logged.
                            var errorMsg = $"Error deleting item {item.Id} ({item.Name}): {ex.Message}";
                            if (innerMessage != null)
                            {
                                errorMsg += $" Inner: {innerMessage}";
                            }
                            
                            _logger.LogError(ex, errorMsg);
                            errorMessages.Add($"{item.Name} (ID: {item.Id})");
                            
                            // Reset all pending changes to avoid affecting other items
                            foreach (var entry in _context.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
                            {
                                // Added entries are detached, and Modified or Deleted entries are
                                // reset to Unchanged. The next item's SaveChanges therefore does
                                // not retry this item's failed changes. Rows this item already
                                // saved are not reverted by this reset.
                                entry.State = entry.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
                            }
                        }
                    }
                }
                
                // One final save for any changes
                await _context.SaveChangesAsync();
                
                // Commit the transaction
                await transaction.CommitAsync();
                
                // Clear change tracker to avoid tracking issues
                _context.ChangeTracker.Clear();
                
                // All succeeded gives a success message; a mix gives a warning; no successes gives
                // an error. Failed labels are capped at five.
                if (successCount > 0 && errorMessages.Count == 0)
                {
                    TempData["SuccessMessage"] = $"Successfully permanently deleted {successCount} items.";
                }
                else if (successCount > 0 && errorMessages.Count > 0)
                {
                    // With 3 deleted and 7 failed, this reads "Permanently deleted 3 items. Failed
                    // to delete 7 items: " followed by the first five labels and "...".
                    TempData["WarningMessage"] = $"Permanently deleted {successCount} items. Failed to delete {errorMessages.Count} items: {string.Join(", ", errorMessages.Take(5))}{(errorMessages.Count > 5 ? "..." : "")}";
                }
                else
                {
                    TempData["ErrorMessage"] = $"Failed to delete any items. Errors: {string.Join(", ", errorMessages.Take(5))}{(errorMessages.Count > 5 ? "..." : "")}";
                }
                
                // Reached after the commit and change-tracker clear, whatever mix of successes and
                // failures occurred.
                return RedirectToAction(nameof(DeletedItems));
            }
            catch (Exception ex)
            {
                // Roll back the transaction on error
                await transaction.RollbackAsync();
                
                // Get the full exception message with inner exceptions
                string fullError = InventoryHelpers.GetFullExceptionMessage(ex);
                
                // By now the rollback has undone every save since the transaction began, including
                // detached children and items already counted as deleted, so nothing from this
                // request persists.
                _logger.LogError(ex, "Error during bulk permanent deletion of items. Details: {FullError}", fullError);
                // The user sees both the top-level exception message and the chain built by
                // GetFullExceptionMessage.
                TempData["ErrorMessage"] = $"Error permanently deleting items: {ex.Message}. Full details: {fullError}";
                return RedirectToAction(nameof(DeletedItems));
            }
        }
    }
}
