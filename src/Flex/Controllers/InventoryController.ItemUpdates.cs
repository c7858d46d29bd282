/*
 * Handles edits to inventory items through three endpoints. A typed full update applies only the
 * fields that are not null. A JSON merge patch sets only the properties present in the body. A
 * reorder endpoint moves an item under a parent and gives it a sparse integer position. Both
 * update endpoints set up the change-log interceptor with the resolved actor before changing the
 * tracked item. They raise Version only when the first save returns true, and that Version is the
 * If-Match token clients send back. A parent change first walks the ancestor chain, one query per
 * level, to reject cycles.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using System.Text.Json;
using Flex.Utilities;
using System.Globalization;
using Flex.Models.ViewModels;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        #region Change Log Methods
        /// <summary>
        /// Returns true when making parentId the parent of itemId would form a loop, including the
        /// case where they are the same item. It walks upward from parentId along ParentItemId
        /// links. Each item has one parent, so the queue holds at most one id and the walk is
        /// linear. Example: the parent of 5 is 3 and the parent of 3 is 1, and item 1 is asked to
        /// take 5 as parent. Dequeue 5 and see parent 3, then dequeue 3 and see parent 1, which
        /// equals itemId, so the result is true.
        /// </summary>
        private async Task<bool> WouldCreateCircularReferenceAsync(int itemId, int parentId)
        {
            // Prevent self-reference
            if (itemId == parentId)
            {
                _logger.LogWarning("Prevented self-reference: Item {ItemId} attempted to set itself as parent", itemId);
                return true;
            }

            // Check for circular reference by traversing up the parent chain
            var visited = new HashSet<int>();
            // The visited set ends the walk if the stored chain already loops without passing
            // through itemId; without it such a chain would be queried forever.
            var queue = new Queue<int>();
            queue.Enqueue(parentId);
            visited.Add(parentId);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Soft-deleted or missing ids give null here, so the walk stops at them as if they
                // were roots.
                var item = await _context.Items
                    .Where(i => i.Id == current && !i.IsDeleted)
                    .FirstOrDefaultAsync();

                if (item?.ParentItemId != null)
                {
                    var nextParent = item.ParentItemId.Value;

                    // If we find the original item in the parent chain, it's a circular reference
                    if (nextParent == itemId)
                    {
                        _logger.LogWarning("Circular reference detected: Item {ItemId} is an ancestor of potential parent {ParentId}",
                            itemId, parentId);
                        return true;
                    }

                    if (!visited.Contains(nextParent))
                    {
                        queue.Enqueue(nextParent);
                        visited.Add(nextParent);
                    }
                }
            }

            // Reached once the chain ends at a root or at a deleted or missing item without
            // meeting itemId.
            return false;
        }
        #endregion

        #region CRUD Operations
        /// <summary>
        /// Applies every non-null field of the request to the item, writing only values that
        /// differ. Null means leave the field alone, and some fields turn sentinel inputs into
        /// stored values. All of this happens inside one transaction, and every early return or
        /// exception rolls it back.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> UpdateItem([FromBody] ItemUpdateRequest request)
        {
            // A missing item and one that CanUserAccessItem rejects both give the same 404.
            var item = await _context.Items
                .Include(i => i.ItemMarks)
                .Include(i => i.MediaLinks)
                    .ThenInclude(il => il.Media)
                .FirstOrDefaultAsync(i => i.Id == request.Id);
            
            if (item == null || !await CanUserAccessItem(item.Id))
                return NotFound();

            // Log all item changes in a single transaction
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Optimistic concurrency check. Client passes the version observed when
                // its snapshot was taken; mismatch means another transaction mutated
                // that row. Absent header skips the check.
                if (Request.Headers.TryGetValue("If-Match", out var ifMatchValues))
                {
                    // Only the first If-Match value is used, and an empty or non-numeric value
                    // skips the check silently.
                    var raw = ifMatchValues.FirstOrDefault();
                    if (!string.IsNullOrEmpty(raw) && uint.TryParse(raw, out var clientVer))
                    {
                        // The reload reads the stored row inside the transaction, so the
                        // comparison uses the current Version. Example: the header is 4 and the
                        // stored Version is 5, so the result is 409.
                        await _context.Entry(item).ReloadAsync();
                        if (item.Version != clientVer)
                        {
                            await transaction.RollbackAsync();
                            _logger.LogInformation("UpdateItem 409 conflict: item {ItemId} version moved from {Client} to {Server}",
                                item.Id, clientVer, item.Version);
                            return StatusCode(409, new { message = "This item changed since you opened it. Reload to see the latest version." });
                        }
                    }
                }
                // Resolve acting principal before touching the item so the change
                // log can record who did the edit.
                var (changedBy, agent) = await ResolveChangeLogActorAsync();

                // Configures the interceptor with the actor before any assignment below, so the
                // saves at the end run with it in place.
                _context.UseChangeLogInterceptor(user: changedBy, agent: agent);

                // Update each field and log changes
                if (request.Name != null)
                {
                    // Ordinal comparison counts a case-only edit as a change. An empty string is a
                    // real value that replaces the name; only null leaves it unchanged.
                    var oldValue = item.Name;
                    if (!string.Equals(oldValue, request.Name, StringComparison.Ordinal))
                    {
                        item.Name = request.Name;
                    }
                }
                
                if (request.Description != null)
                {
                    var oldValue = item.Description;
                    if (!string.Equals(oldValue, request.Description, StringComparison.Ordinal))
                    {
                        item.Description = request.Description;
                    }
                }
                
                if (request.Content != null)
                {
                    var oldValue = item.Content;
                    if (!string.Equals(oldValue, request.Content, StringComparison.Ordinal))
                    {
                        item.Content = request.Content;
                    }
                }
                
                if (request.RecurrenceType != null)
                {
                    var oldValue = item.RecurrenceType;
                    // The string "none" clears recurrence to null, and any other string is stored
                    // as given.
                    var newValue = request.RecurrenceType == "none" ? null : request.RecurrenceType;
                    if (oldValue != newValue)
                    {
                        item.RecurrenceType = newValue;
                    }
                }
                
                if (request.ScheduledTime != null)
                {
                    var oldValue = item.ScheduledTime;
                    // An empty string clears the scheduled time, and a non-empty one is stored
                    // unparsed.
                    var newValue = string.IsNullOrEmpty(request.ScheduledTime) ? null : request.ScheduledTime;
                    if (oldValue != newValue)
                    {
                        item.ScheduledTime = newValue;
                    }
                }
                
                if (request.RecurrenceInterval != null)
                {
                    var oldValue = item.RecurrenceInterval;
                    // Zero or negative intervals become 1, so -3 is stored as 1.
                    var newValue = request.RecurrenceInterval <= 0 ? 1 : request.RecurrenceInterval;
                    if (oldValue != newValue)
                    {
                        item.RecurrenceInterval = newValue;
                    }
                }
                
                if (request.EndType != null)
                {
                    var oldValue = item.EndType;
                    if (!string.Equals(oldValue, request.EndType, StringComparison.Ordinal))
                    {
                        item.EndType = request.EndType;
                    }
                }
                
                // A null EndCount means skip, so this endpoint never writes null to EndCount.
                if (request.EndCount.HasValue)
                {
                    var oldValue = item.EndCount;
                    if (oldValue != request.EndCount)
                    {
                        item.EndCount = request.EndCount;
                    }
                }
                
                if (request.EndDate != null)
                {
                    var oldValue = item.EndDate;
                    // The date is parsed with the invariant culture. An unparseable string logs a
                    // warning and leaves EndDate as it was, and the rest of the update still
                    // proceeds.
                    try 
                    {
                        // Parse the incoming date string which is in user's timezone
                        var parsedDate = DateTime.Parse(request.EndDate, CultureInfo.InvariantCulture);           
                        
                        // Compare with existing value
                        if (oldValue != parsedDate)
                        {
                            item.EndDate = parsedDate;
                        }
                    }
                    catch (FormatException)
                    {
                        _logger.LogWarning("Invalid date format received: {EndDate}", request.EndDate);
                        // Don't update if format is invalid
                    }
                }
                else if (string.IsNullOrEmpty(request.EndType) && item.EndDate.HasValue)
                {
                    // Clear EndDate if EndType is being cleared
                    var oldValue = item.EndDate;
                    // Runs when EndDate is not sent and EndType is null or empty. A request that
                    // omits both therefore also clears a stored EndDate.
                    item.EndDate = null;
                }
                
                if (request.NotificationEnabled != null)
                {
                    var oldValue = item.NotificationEnabled;
                    if (oldValue != request.NotificationEnabled)
                    {
                        item.NotificationEnabled = request.NotificationEnabled ?? false;
                    }
                }
                
                if (request.NotificationPeriods != null)
                {
                    var oldValue = item.NotificationPeriods;
                    // Only zero becomes 1 here; a negative value such as -2 is stored unchanged.
                    var newValue = request.NotificationPeriods == 0 ? 1 : request.NotificationPeriods;
                    if (oldValue != newValue)
                    {
                        item.NotificationPeriods = newValue;
                    }
                }
                
                if (request.NotificationUnit != null)
                {
                    var oldValue = item.NotificationUnit;
                    if (!string.Equals(oldValue, request.NotificationUnit, StringComparison.Ordinal))
                    {
                        item.NotificationUnit = request.NotificationUnit;
                    }
                }
                
                // Handle parent with circular reference check
                if (request.ParentId != null)
                {
                    var oldValue = item.ParentItemId;
                    // An empty string clears the parent. A non-numeric string makes int.Parse
                    // throw FormatException, which the general handler turns into a rollback and a
                    // 500.
                    var newValue = string.IsNullOrEmpty(request.ParentId) ? (int?)null : int.Parse(request.ParentId);
                    
                    if (oldValue != newValue)
                    {
                        // Check for circular reference before updating
                        if (newValue.HasValue)
                        {
                            // Only a new non-null parent needs the cycle walk; clearing the parent
                            // cannot create a loop.
                            bool isCircular = await WouldCreateCircularReferenceAsync(item.Id, newValue.Value);
                            if (isCircular)
                            {
                                await transaction.RollbackAsync();
                                return BadRequest(new { message = "Cannot create circular parent-child relationship. This would create an endless loop." });
                            }
                        }
                        
                        item.ParentItemId = newValue;
                    }
                }
                
                // Handle ShareMode: validate + normalize against current visibility
                // before the save so the interceptor logs a single version.
                if (request.ShareMode != null)
                {
                    // The requested mode must be one of ShareMode.All, otherwise the transaction
                    // is rolled back and 400 is returned.
                    if (!ShareMode.All.Contains(request.ShareMode))
                    {
                        await transaction.RollbackAsync();
                        return BadRequest(new { message = $"Invalid share mode '{request.ShareMode}'." });
                    }
                    var oldValue = item.ShareMode;
                    // The stored value is whatever ForVisibility returns for the item's current
                    // IsPublic, so it can differ from the requested string.
                    var normalized = ShareMode.ForVisibility(item.IsPublic, request.ShareMode);
                    if (!string.Equals(oldValue, normalized, StringComparison.Ordinal))
                    {
                        item.ShareMode = normalized;
                    }
                }

                // Version is raised, and saved in a second call, only when SaveAnyChangesAsync
                // returns true. A request that changes nothing leaves Version alone, so the
                // client's If-Match still matches.
                var didSaveChanges = await _context.SaveAnyChangesAsync(preserveMissedPeriodEnd: true);
                if (didSaveChanges)
                {
                    item.Version += 1;
                    await _context.SaveChangesAsync();
                }
                // The reload and the missed-period update below run after the commit and are not
                // part of this transaction.
                await transaction.CommitAsync();

                // Reload the item to get the latest state
                await _context.Entry(item)
                    .ReloadAsync();

                // Update missed periods if recurrence settings changed
                _recurrenceService.UpdateMissedPeriods(item);
                // Saves whatever UpdateMissedPeriods changed on the freshly reloaded item.
                await _context.SaveChangesAsync();

                return Ok(new { message = "Changes saved successfully" });
            }
            catch (Flex.ApiException apiEx)
            {
                await transaction.RollbackAsync();
                _logger.LogError(apiEx, "Business rule violation updating item {Id}", request.Id);
                // Business-rule exceptions map to a response through ToActionResult instead of a
                // 500.
                return apiEx.ToActionResult(this);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error updating item {Id}", request.Id);
                // The exception message is sent to the client inside the 500 body.
                return StatusCode(500, new { message = "Error updating item: " + ex.Message });
            }
        }

        // JSON Merge Patch for field edits. Carries only the fields that actually
        // changed; absent fields are skipped, present fields with empty values are
        // honored as a clear.
        [HttpPatch("Item/UpdateFields/{id}")]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> UpdateItemFields(int id, [FromBody] JsonElement payload)
        {
            // Arrays, strings, numbers and null as the body all give 400 before any lookup.
            if (payload.ValueKind != JsonValueKind.Object)
            {
                return BadRequest(new { message = "Request body must be a JSON object." });
            }

            // The actor is resolved and the interceptor configured before loading, because the
            // save at the end depends on it.
            var (changedBy, agent) = await ResolveChangeLogActorAsync();
            _context.UseChangeLogInterceptor(user: changedBy, agent: agent);

            IQueryable<Item> query = _context.Items
                .Include(i => i.MediaLinks)
                .Include(i => i.ItemMarks);
            // The view scope filters the query, so an item the caller cannot see gives 404 rather
            // than 403.
            query = await _visibilityService.ApplyViewScopeAsync(query);

            var item = await query.FirstOrDefaultAsync(i => i.Id == id);
            if (item == null)
            {
                return NotFound();
            }

            // An item that passes the view scope is still refused with 403 when IsFullyScoped
            // returns true for it and the actor.
            if (await _visibilityService.IsFullyScoped(item, changedBy))
            {
                return Forbid();
            }

            // The 409 needs a parseable header, a mismatch with the loaded Version, and a mismatch
            // again after reloading. A stale tracked copy alone never causes a conflict, and an
            // unparseable header skips the check. Unlike UpdateItem, no transaction is opened.
            if (Request.Headers.TryGetValue("If-Match", out var ifMatchValues)
                && uint.TryParse(ifMatchValues.FirstOrDefault(), out var clientVer)
                && item.Version != clientVer)
            {
                await _context.Entry(item).ReloadAsync();
                if (item.Version != clientVer)
                {
                    return StatusCode(409, new { message = "This item changed since you opened it. Reload to see the latest version." });
                }
            }

            if (payload.TryGetProperty("name", out var nameEl))
            {
                // Any non-string JSON value, including null, stores an empty string, so {"name":
                // null} clears Name to "" rather than null. The same rule applies to description,
                // content and notificationUnit.
                item.Name = nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : "";
            }
            if (payload.TryGetProperty("description", out var descEl))
            {
                item.Description = descEl.ValueKind == JsonValueKind.String ? descEl.GetString() : "";
            }
            if (payload.TryGetProperty("content", out var contentEl))
            {
                item.Content = contentEl.ValueKind == JsonValueKind.String ? contentEl.GetString() : "";
            }
            if (payload.TryGetProperty("notificationEnabled", out var notifEnabledEl))
            {
                // Only JSON true enables notifications; false, null, or the string "true" all
                // store false.
                item.NotificationEnabled = notifEnabledEl.ValueKind == JsonValueKind.True;
            }
            // A non-number, or a number that does not fit in Int32, is ignored without error.
            // Values are stored as sent, with none of the 0-to-1 coercion that UpdateItem applies.
            if (payload.TryGetProperty("notificationPeriods", out var notifPeriodsEl)
                && notifPeriodsEl.ValueKind == JsonValueKind.Number
                && notifPeriodsEl.TryGetInt32(out var notifPeriodsInt))
            {
                item.NotificationPeriods = notifPeriodsInt;
            }
            if (payload.TryGetProperty("notificationUnit", out var notifUnitEl))
            {
                item.NotificationUnit = notifUnitEl.ValueKind == JsonValueKind.String ? notifUnitEl.GetString() : "";
            }

            // Version rises only when this save returns true, and the following SaveChangesAsync
            // persists the increase.
            var wrote = await _context.SaveAnyChangesAsync(preserveMissedPeriodEnd: true);
            if (wrote)
            {
                item.Version += 1;
            }
            await _context.SaveChangesAsync();
            // The returned version is what the client should send as its next If-Match.
            return Ok(new { version = item.Version });
        }
        #endregion

        #region Item Ordering and Movement
        /// <summary>
        /// Moves the item under NewParentId, placed before NextItemId and after PreviousItemId,
        /// using sparse integer PositionIndex values. There is no explicit transaction: the move
        /// and any renumbering are separate saves.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> ReorderItem([FromBody] ReorderRequest request)
        {
            try
            {
                // A missing item and an item the user cannot access both give 404.
                var item = await _context.Items.FindAsync(request.ItemId);
                if (item == null || !await CanUserAccessItem(item.Id))
                    return NotFound();
                
                // Remember the old parent ID before reordering
                var oldParentId = item.ParentItemId;
                
                // Get siblings in the target position
                var siblings = await _context.Items
                    .Where(i => i.ParentItemId == request.NewParentId)
                    .OrderBy(i => i.PositionIndex)
                    .ToListAsync();
                
                // Calculate the new position index based on the surrounding items
                int newPositionIndex;
                // The first eight hex characters of a GUID; used only to tie the log lines of one
                // call together.
                string transactionId = Guid.NewGuid().ToString("N")[..8]; // Generate unique transaction ID for logging
                
                // Special case: if this is the only item, or positioned at the very beginning
                if (request.NextItemId == null)
                {
                    // The first child of a parent starts at 1000, leaving room to insert before
                    // and after it. A null NewParentId compares as IS NULL in EF Core, so
                    // top-level items count as siblings.
                    if (siblings.Count == 0) // First item in this parent
                    {
                        newPositionIndex = 1000; // Start with a high number
                    }
                    else // Moving to beginning of list
                    {
                        // Get the first item
                        var firstItem = siblings.First();
                        // Goes 1000 below the first sibling but not below 1. Example: a first
                        // index of 300 gives max(1, -700) = 1. If the first index is already 1,
                        // the result collides, and the renumbering after the save resolves that.
                        newPositionIndex = Math.Max(1, firstItem.PositionIndex - 1000); // Ensure positive value with at least 1
                        
                        _logger.LogInformation("Transaction {TxId}: Assigning index smaller than first: {NewIndex} (first was {FirstIndex})", 
                            transactionId, newPositionIndex, firstItem.PositionIndex);
                    }
                }
                else // Inserting between two items
                {
                    // A missing next item gives 404 before anything is written.
                    var nextItem = await _context.Items.FindAsync(request.NextItemId);
                    if (nextItem == null)
                        return NotFound();
                    
                    // Get position of previous item (if any)
                    int prevPosition = 0;
                    if (request.PreviousItemId != null)
                    {
                        var prevItem = await _context.Items.FindAsync(request.PreviousItemId);
                        // A missing previous item is treated the same as none, at position 0.
                        prevPosition = prevItem?.PositionIndex ?? 0;
                    }
                    else
                    {
                        // No previous item is specified (placing at the beginning)
                        prevPosition = 0;
                    }
                    
                    // Check if there's enough integer space between positions
                    if (nextItem.PositionIndex - prevPosition > 1)
                    {
                        // Enough space - calculate middle position
                        newPositionIndex = prevPosition + (nextItem.PositionIndex - prevPosition) / 2;
                        
                        // The midpoint just computed uses integer division. Example: prev 1000 and
                        // next 2000 give 1500. Prev 1000 and next 1001 leave a gap of 1 and take
                        // the shifting branch instead.
                        _logger.LogInformation("Transaction {TxId}: Setting position between {PrevPos} and {NextPos}: {NewPos}", 
                            transactionId, prevPosition, nextItem.PositionIndex, newPositionIndex);
                    }
                    else
                    {
                        // Not enough space - need to increment all subsequent items
                        newPositionIndex = nextItem.PositionIndex; // Take the exact position of the next item
                        
                        // With no gap, the item takes the next item's exact index, and every
                        // sibling at or above it moves up by one. Example: prev 1000 and next 1001
                        // give the item 1001, and the old 1001 becomes 1002.
                        _logger.LogInformation("Transaction {TxId}: Need to increment all items after {Position}", 
                            transactionId, nextItem.PositionIndex);
                        
                        // Increment positions only for items that actually need shifting
                        var itemsToIncrement = await _context.Items
                            .Where(i => i.ParentItemId == request.NewParentId && i.PositionIndex >= newPositionIndex)
                            .ToListAsync();
                        
                        _logger.LogInformation("Transaction {TxId}: Incrementing positions for {Count} items", 
                            transactionId, itemsToIncrement.Count);
                        
                        foreach (var siblingItem in itemsToIncrement)
                        {
                            // If the moved item is already under this parent and in this list, it
                            // is incremented too, but the assignment below overwrites that.
                            siblingItem.PositionIndex++;
                        }
                    }
                }
                
                _logger.LogInformation("Transaction {TxId}: Moving item {ItemId} to position {NewIndex}", 
                    transactionId, request.ItemId, newPositionIndex);
                
                // Update the item position
                item.ParentItemId = request.NewParentId;
                // The new parent, the new index and any sibling shifts are written together by the
                // next save.
                item.PositionIndex = newPositionIndex;
                
                await _context.SaveChangesAsync();
                
                // Check if items with the same PositionIndex (excluding this one)
                var hasCollisions = await _context.Items
                    .AnyAsync(i => i.ParentItemId == request.NewParentId && 
                                   i.PositionIndex == newPositionIndex && 
                                   i.Id != item.Id);
                
                // Any other sibling sharing the new index, for example after the floor at 1,
                // triggers a full renumbering. Example: indexes 1, 1 and 1500 become 1, 2 and 3.
                // The order between the tied items is left to the database.
                if (hasCollisions)
                {
                    _logger.LogWarning("Transaction {TxId}: Collision detected at position {NewIndex}, re-normalizing positions", 
                        transactionId, newPositionIndex);
                    
                    // Re-normalize all positions to ensure uniqueness
                    var siblingsAfter = await _context.Items
                        .Where(i => i.ParentItemId == request.NewParentId)
                        .OrderBy(i => i.PositionIndex)
                        .ToListAsync();
                    
                    for (int i = 0; i < siblingsAfter.Count; i++)
                    {
                        // Renumbering to consecutive integers removes the gaps, so later inserts
                        // between neighbours fall into the shifting branch.
                        siblingsAfter[i].PositionIndex = i + 1; // Start from 1 for better UX
                    }
                    
                    await _context.SaveChangesAsync();
                }
                
                return Ok(new { success = true });
            }
            catch (Flex.ApiException apiEx)
            {
                _logger.LogError(apiEx, "Business rule violation reordering item {ItemId}", request.ItemId);
                // Business-rule exceptions map through ToActionResult; anything written by an
                // earlier save in this call stays written.
                return apiEx.ToActionResult(this);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reordering item {ItemId}", request.ItemId);
                // Other failures return 500 with success false and the exception message.
                return StatusCode(500, new { success = false, message = "Error reordering item: " + ex.Message });
            }
        }
        #endregion
    }
}
