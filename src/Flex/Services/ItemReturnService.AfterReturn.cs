using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class ItemReturnService : IItemReturnService
{
    #region Entity Updates

    /// <summary>
    /// Updates the JobItem quantities/status after returning items.
    /// Uses job item deductions (either pre-built by the caller, or built from returned items).
    /// Mirrors the logic in UpdateSalesOrderItemsAfterReturn but for job context.
    /// </summary>
    private async Task<Dictionary<int, int>> UpdateJobItemsAfterReturn(int jobId, List<Item> returnedItems, Dictionary<int, int> preBuiltDeductions)
    {
        // Use pre-built deductions if provided (item-based return from modal)
        var jobItemDeductions = preBuiltDeductions;

        // Fallback: build deductions from returned items (transfer-based return)
        if (!jobItemDeductions.Any())
        {
            // Each returned Item counts as one unit of its template. Items without a template
            // can't be matched to a line and are skipped.
            var returnedTemplateIds = returnedItems
                .Where(i => i.TemplateId.HasValue)
                .GroupBy(i => i.TemplateId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            var allJobItems = await _context.JobItems
                .Where(ji => ji.JobId == jobId && !ji.IsDeleted)
                .ToListAsync();

            foreach (var (templateId, qtyToReturn) in returnedTemplateIds)
            {
                // Lines with the most delivered units are drawn down first, so a return of several
                // units touches as few job lines as possible.
                var matchingJobItems = allJobItems
                    .Where(ji => ji.ItemTemplateId == templateId && ji.DeliveredQuantity > 0)
                    .OrderByDescending(ji => ji.DeliveredQuantity)
                    .ToList();

                var remaining = qtyToReturn;
                foreach (var jobItem in matchingJobItems)
                {
                    if (remaining <= 0) break;

                    // A line is never charged more than it delivered, and any remainder carries to
                    // the next matching line. Example: returning 5 against lines delivering 3 and
                    // 2 deducts 3 then 2. Units beyond the total delivered are dropped without a
                    // deduction.
                    var deduction = Math.Min(jobItem.DeliveredQuantity, remaining);
                    // This writes into the caller's dictionary, which was empty on this path, and
                    // the same instance is returned. The caller therefore sees the deductions that
                    // were built here.
                    jobItemDeductions[jobItem.Id] = deduction;
                    remaining -= deduction;
                }
            }
        }

        // Apply deductions to job items
        foreach (var (jobItemId, deduction) in jobItemDeductions)
        {
            var jobItem = await _context.JobItems.FindAsync(jobItemId);
            if (jobItem == null) continue;

            // Subtract the item's proportional invoice-discount share BEFORE reducing Quantity
            // (the share is computed as deduction/Quantity; doing this after would read the
            // already-shrunk denominator). With 100%-return the row is fully discharged → 0;
            // partial keeps the remaining lines' proportion unchanged.
            if (jobItem.DiscountAmount > 0 && jobItem.Quantity > 0)
            {
                // Example: DiscountAmount 10.00 on Quantity 4, returning 1, gives a share of 2.50
                // and leaves 7.50. Returning all 4 takes the full 10.00 and leaves 0.
                var discountShare = PriceTierFormula.RoundToCent(
                    jobItem.DiscountAmount * deduction / jobItem.Quantity);
                // Math.Max keeps rounding of the share from pushing the discount below zero.
                jobItem.DiscountAmount = Math.Max(0, jobItem.DiscountAmount - discountShare);
            }

            // DeliveredQuantity is clamped at zero, but Quantity is not, so a deduction larger
            // than Quantity leaves it negative until the fully-returned branch resets it to 0.
            jobItem.DeliveredQuantity = Math.Max(0, jobItem.DeliveredQuantity - deduction);
            jobItem.Quantity -= deduction;

            // If fully returned, remove the job item (soft delete)
            if (jobItem.Quantity <= 0)
            {
                // Modifier selections are soft-deleted together with their job item, so no
                // orphaned selections stay live on a returned line.
                var selections = await _context.JobItemModifierSelections
                    .Where(s => s.JobItemId == jobItem.Id)
                    .ToListAsync();
                foreach (var selection in selections)
                    selection.IsDeleted = true;

                jobItem.IsDeleted = true;
                jobItem.Status = JobItemStatus.Returned;
                // This resets the possibly negative Quantity from the subtraction above to exactly
                // zero.
                jobItem.Quantity = 0;
                jobItem.DeliveredQuantity = 0;
            }
            else if (jobItem.DeliveredQuantity <= 0)
            {
                // Fully planned (nothing delivered left)
                jobItem.Status = JobItemStatus.Planned;
            }

            // Clear the actual item link after every return adjustment.
            jobItem.ActualItemId = null;
            // The actual item link is cleared on every adjustment, partial or full, not only when
            // the line is removed.
            jobItem.ActualItemSyncId = null;

            // FindAsync returns a tracked entity, and marking it Modified flags every column for
            // update. Nothing is saved here, and the caller persists the changes.
            _context.Entry(jobItem).State = EntityState.Modified;
            _logger.LogInformation(
                "Updated JobItem {JobItemId}: deducted {Deduction}, new Quantity={Quantity}, DeliveredQuantity={DeliveredQuantity}, Status={Status}",
                jobItem.Id, deduction, jobItem.Quantity, jobItem.DeliveredQuantity, jobItem.Status);
        }

        return jobItemDeductions;
    }

    /// <summary>
    /// Updates the SalesOrderItem quantities/status after returning items.
    /// Uses SO item deductions (either pre-built by the caller, or built from returned items).
    /// </summary>
    private async Task<Dictionary<int, int>> UpdateSalesOrderItemsAfterReturn(int salesOrderId, List<Item> returnedItems, Dictionary<int, int> preBuiltDeductions)
    {
        // Use pre-built deductions if provided (item-based return from modal)
        var soItemDeductions = preBuiltDeductions;

        // Fallback: build deductions from returned items (transfer-based return)
        if (!soItemDeductions.Any())
        {
            var returnedTemplateIds = returnedItems
                .Where(i => i.TemplateId.HasValue)
                .GroupBy(i => i.TemplateId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            var allSoItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId && !soi.IsDeleted)
                .ToListAsync();

            foreach (var (templateId, qtyToReturn) in returnedTemplateIds)
            {
                // Unlike the job path, lines are taken in the order the query returns them, not by
                // shipped quantity.
                var matchingSoItems = allSoItems
                    .Where(soi => soi.ItemTemplateId == templateId && soi.QuantityShipped > 0)
                    .ToList();

                var remaining = qtyToReturn;
                foreach (var soItem in matchingSoItems)
                {
                    if (remaining <= 0) break;

                    // QuantityShipped is cast to int, so any fractional part is truncated before
                    // the line is capped.
                    var deduction = Math.Min((int)soItem.QuantityShipped, remaining);
                    soItemDeductions[soItem.Id] = deduction;
                    remaining -= deduction;
                }
            }
        }

        // Apply deductions to SO items
        foreach (var (soItemId, deduction) in soItemDeductions)
        {
            var soItem = await _context.SalesOrderItems.FindAsync(soItemId);
            if (soItem == null) continue;

            // All three quantities drop by the same amount and are clamped at zero afterwards. A
            // picked or shipped count lower than the deduction just ends at 0.
            soItem.QuantityOrdered -= deduction;
            soItem.QuantityPicked -= deduction;
            soItem.QuantityShipped -= deduction;

            if (soItem.QuantityOrdered < 0) soItem.QuantityOrdered = 0;
            if (soItem.QuantityPicked < 0) soItem.QuantityPicked = 0;
            if (soItem.QuantityShipped < 0) soItem.QuantityShipped = 0;

            // Recalculate LineTotal after quantity adjustment
            var unitPriceAfterDiscount = soItem.UnitPrice * (1 - soItem.DiscountPercent / 100) - soItem.DiscountAmount;
            // LineTotal uses the reduced QuantityOrdered, so it always shows the quantity still on
            // the order. Example: UnitPrice 20, DiscountPercent 10 and DiscountAmount 1 give 17
            // per unit, so 3 remaining units give 51.
            soItem.LineTotal = soItem.QuantityOrdered * unitPriceAfterDiscount;

            // If the line is now fully returned, soft-delete it.
            if (soItem.QuantityOrdered <= 0)
            {
                // The zeroing makes a deleted line carry no quantity or value into totals,
                // whatever rounding or clamping left behind.
                soItem.IsDeleted = true;
                soItem.QuantityOrdered = 0;
                soItem.QuantityPicked = 0;
                soItem.QuantityShipped = 0;
                soItem.LineTotal = 0;
            }

            _context.Entry(soItem).State = EntityState.Modified;
            _logger.LogInformation(
                "Updated SalesOrderItem {SoItemId}: deducted {Deduction}, new QuantityShipped={QtyShipped}, QuantityPicked={QtyPicked}, IsDeleted={IsDeleted}",
                soItem.Id, deduction, soItem.QuantityShipped, soItem.QuantityPicked, soItem.IsDeleted);
        }

        return soItemDeductions;
    }

    #endregion

    #region Activity / Recalc

    /// <summary>
    /// Re-derives the entity's totals after a return through the job or order recalc path.
    /// </summary>
    private async Task RecalculateEntityTotalsAsync(int entityId, string entityType)
    {
        // Jobs recalculate without tax and with payment applied, while sales orders include tax
        // and skip payment. Any entityType other than "Job" takes the order path.
        if (entityType == "Job")
            await ItemSaveReturn(entityId, entityType);
        else
            await ItemSaveReturn(entityId, entityType);
    }

    private static string BuildReturnMessage(int itemsReturned, int serviceRefunded, List<string> refundedNames, List<string> skippedService, decimal credited, string? baseMessage = null, int undeliveredReturned = 0)
    {
        // An explicit baseMessage replaces the opening sentence, and the suffixes below are still
        // appended.
        var message = baseMessage ?? (itemsReturned > 0 ? $"Successfully returned {itemsReturned} item(s)." : "Refund processed.");

        if (undeliveredReturned > 0)
        {
            message += $" {undeliveredReturned} undelivered unit(s) refunded (value only — reserved stock released).";
        }
        if (serviceRefunded > 0)
        {
            message += $" Refunded: {string.Join(", ", refundedNames)}.";
        }
        if (credited > 0)
        {
            // The :C format uses the current culture's currency symbol and decimals.
            message += $" {credited:C} credited to the customer's store credit.";
        }
        if (skippedService.Any())
        {
            message += $" Could not match on the invoice (refund manually): {string.Join(", ", skippedService)}.";
        }
        return message;
    }

    /// <summary>
    /// Creates an activity log entry for the return (Job or SalesOrder).
    /// </summary>
    private Task CreateReturnActivityLog(int entityId, string entityType,
        int itemCount, string reason, string userId, string userName,
        int undeliveredCount = 0)
    {
        // The count is put into the text as given, and userName appears in a non-internal update.
        var description = $"{itemCount} item(s) returned by {userName}.";
        if (undeliveredCount > 0)
        {
            description += $" {undeliveredCount} of these were invoiced but never delivered — refunded for value only, reserved stock released.";
        }
        description += $" Reason: {reason}";

        if (entityType == "Job")
        {
            var update = new JobUpdate
            {
                JobId = entityId,
                UpdateType = JobUpdateType.Return,
                Description = description,
                IsInternal = false,
                CreatedBy = userId,
                CreatedByName = userName
            };
            _context.JobUpdates.Add(update);
        }
        else // SalesOrder
        {
            var update = new SalesOrderUpdate
            {
                SalesOrderId = entityId,
                UpdateType = SalesOrderUpdateType.Return,
                Description = description,
                IsInternal = false,
                CreatedBy = userId,
                CreatedByName = userName
            };
            _context.SalesOrderUpdates.Add(update);
        }

        // The entry is only added to the context, and the caller's save persists it.
        return Task.CompletedTask;
    }

    #endregion

    #region Location Transfer Support (Return to Inventory)

    /// <summary>
    /// Gets completed location transfers for a job or sales order.
    /// </summary>
    private async Task<List<LocationTransferLog>> GetCompletedTransfers(int entityId, string entityType)
    {
        // Any entityType other than "Job" filters by SalesOrderId.
        var query = entityType == "Job"
            ? _context.LocationTransferLogs.Where(t => t.JobId == entityId)
            : _context.LocationTransferLogs.Where(t => t.SalesOrderId == entityId);

        return await query
            .Where(t => t.Status == TransferStatus.Completed)
            .Include(t => t.TransferItems)
            .Include(t => t.SourceLocation)
            .ToListAsync();
    }

    /// <summary>
    /// Gets transfer items for the given item IDs from a job/order's completed transfers.
    /// </summary>
    private async Task<List<LocationTransferItem>> GetTransferItemsForItems(List<int> itemIds, int entityId, string entityType)
    {
        var query = entityType == "Job"
            ? _context.LocationTransferLogs.Where(t => t.JobId == entityId)
            : _context.LocationTransferLogs.Where(t => t.SalesOrderId == entityId);

        var transferItems = await query
            .Where(t => t.Status == TransferStatus.Completed)
            .SelectMany(t => t.TransferItems)
            .ToListAsync();

        // Filtering on returned status and grouped IDs runs in memory after the completed
        // transfers' items are loaded, because GroupedItemIds must be parsed in C#.
        return transferItems
            .Where(ti => ti.Status != TransferItemStatus.Returned)
            .Where(ti => GetItemIdsFromTransferItem(ti).Any(id => itemIds.Contains(id)))
            .ToList();
    }

    /// <summary>
    /// Gets all item IDs from a transfer item (handles grouped bins).
    /// </summary>
    private static List<int> GetItemIdsFromTransferItem(LocationTransferItem transferItem)
    {
        if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
        {
            // GroupedItemIds is a comma-separated list that takes precedence over ItemId. A
            // non-numeric entry makes int.Parse throw a FormatException.
            return transferItem.GroupedItemIds
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim()))
                .ToList();
        }

        return transferItem.ItemId.HasValue ? new List<int> { transferItem.ItemId.Value } : new List<int>();
    }

    /// <summary>
    /// Gets all item IDs from all transfer items in a transfer.
    /// </summary>
    private static List<int> GetAllItemIdsFromTransfer(LocationTransferLog transfer)
    {
        var allItemIds = new List<int>();
        foreach (var transferItem in transfer.TransferItems)
        {
            allItemIds.AddRange(GetItemIdsFromTransferItem(transferItem));
        }
        return allItemIds;
    }

    /// <summary>
    /// Checks if all transfer items in a transfer are now returned.
    /// Note: This method doesn't save changes, it just checks the current state.
    /// Changes are saved by the calling method.
    /// </summary>
    private bool AreAllTransferItemsReturned(LocationTransferLog transfer)
    {
        // A transfer with no items counts as fully returned, because All is true on an empty
        // sequence.
        return transfer.TransferItems.All(ti => ti.Status == TransferItemStatus.Returned);
    }

    #endregion
}
