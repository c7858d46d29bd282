/*
 * Finds items in one organization whose ActiveTransferId points to a transfer log that no longer
 * exists or whose status is Cancelled, Failed or Completed. GetOrphanedItemsAsync only reports
 * such items, doing the status check inside a single database query.
 * ClearOrphanedActiveTransferIdsAsync loads the items, looks up their transfers in a second query,
 * nulls the id in memory and saves once. Both methods encode the same status rule separately, so a
 * change to one must be mirrored in the other.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Service for cleaning up orphaned item ActiveTransferIds
    /// </summary>
    public class TransferCleanupService : ITransferCleanupService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TransferCleanupService> _logger;

        public TransferCleanupService(
            ApplicationDbContext context,
            ILogger<TransferCleanupService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Gets items that have ActiveTransferId set but their transfer is missing, cancelled, failed or completed
        /// </summary>
        public async Task<List<(int ItemId, string ItemName, int? ActiveTransferId, string TransferStatus)>> GetOrphanedItemsAsync(int organizationId)
        {
            // The status comes from a correlated subquery per item; Transfer is null when no log
            // has that id, and that case counts as orphaned.
            var items = await _context.Items
                .Where(i => i.ActiveTransferId != null && i.OrganizationId == organizationId)
                .Select(i => new { i.Id, i.Name, i.ActiveTransferId, Transfer = _context.LocationTransferLogs.Where(t => t.Id == i.ActiveTransferId).Select(t => new { t.Status }).FirstOrDefault() })
                .Where(i => i.Transfer == null || i.Transfer.Status == TransferStatus.Cancelled || i.Transfer.Status == TransferStatus.Failed || i.Transfer.Status == TransferStatus.Completed)
                .ToListAsync();

            // Tuple shaping runs in memory after ToListAsync; a null name becomes "Unknown" and a
            // missing transfer becomes "Transfer Not Found".
            return items.Select(i => (
                i.Id,
                i.Name ?? "Unknown",
                (int?)i.ActiveTransferId,
                i.Transfer?.Status.ToString() ?? "Transfer Not Found"
            )).ToList();
        }

        /// <summary>
        /// Clears orphaned ActiveTransferIds from items where the transfer is missing, cancelled, failed or completed
        /// </summary>
        public async Task<int> ClearOrphanedActiveTransferIdsAsync(int organizationId)
        {
            _logger.LogInformation("Starting cleanup of orphaned ActiveTransferIds");

            // Find all items with ActiveTransferId set
            var itemsWithActiveTransfers = await _context.Items
                .Where(i => i.ActiveTransferId != null && i.OrganizationId == organizationId)
                .ToListAsync();

            if (!itemsWithActiveTransfers.Any())
            {
                _logger.LogInformation("No items with ActiveTransferId found");
                // Returns 0 before any transfer-log query when the organization has no items with
                // an active transfer.
                return 0;
            }

            _logger.LogInformation($"Found {itemsWithActiveTransfers.Count} items with ActiveTransferId");

            // Get all transfer logs that these items reference
            var transferIds = itemsWithActiveTransfers.Select(i => i.ActiveTransferId!.Value).Distinct().ToList();
            // Distinct ids feed the Contains filter; ids with no matching log are simply absent
            // from the dictionary. For example, items referencing 5, 5 and 9 where only log 5
            // exists give {5: status}, so the item pointing at 9 is cleared.
            var transfers = await _context.LocationTransferLogs
                .Where(t => transferIds.Contains(t.Id))
                .Select(t => new { t.Id, t.Status })
                .ToDictionaryAsync(t => t.Id, t => t.Status);

            int clearedCount = 0;

            // Clear ActiveTransferId where transfer is cancelled, failed, or completed
            foreach (var item in itemsWithActiveTransfers)
            {
                bool shouldClear = false;
                string reason = "";

                // A missing key means the referenced log row does not exist at all.
                if (!transfers.TryGetValue(item.ActiveTransferId!.Value, out var status))
                {
                    // Transfer doesn't exist
                    shouldClear = true;
                    reason = "Transfer not found";
                }
                else if (status == TransferStatus.Cancelled || status == TransferStatus.Failed || status == TransferStatus.Completed)
                {
                    shouldClear = true;
                    reason = $"Transfer status is {status}";
                }

                if (shouldClear)
                {
                    _logger.LogInformation($"Clearing ActiveTransferId for item {item.Id} ({item.Name}): {reason}");
                    item.ActiveTransferId = null;
                    // Update marks the entity modified; nothing reaches the database until
                    // SaveChangesAsync below.
                    _context.Items.Update(item);
                    clearedCount++;
                }
            }

            // Changes are saved once for the whole batch, and the save is skipped when nothing was
            // cleared; the returned count is items cleared, not rows reported by the save.
            if (clearedCount > 0)
            {
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Cleared ActiveTransferId from {clearedCount} items");
            }
            else
            {
                _logger.LogInformation("No orphaned ActiveTransferIds found to clear");
            }

            return clearedCount;
        }
    }
}
