using System.Collections.Generic;
using System.Threading.Tasks;

namespace Flex.Services;

    /// <summary>
    /// Service for cleaning up orphaned active transfer references in items and batches
    /// </summary>
    public interface ITransferCleanupService
    {
        /// <summary>
        /// Clears orphaned ActiveTransferId references in Items and Batches where the referenced transfer doesn't exist
        /// </summary>
        /// <param name="organizationId">The organization ID to filter cleanup by</param>
        /// <returns>Number of items and batches that had their ActiveTransferId cleared</returns>
        Task<int> ClearOrphanedActiveTransferIdsAsync(int organizationId);

        /// <summary>
        /// Gets a list of items and batches with orphaned ActiveTransferId references for logging purposes
        /// </summary>
        /// <param name="organizationId">The organization ID to filter by</param>
        /// <returns>List of tuples containing the item ID, its name, the ActiveTransferId and that transfer's status</returns>
        Task<List<(int ItemId, string ItemName, int? ActiveTransferId, string TransferStatus)>> GetOrphanedItemsAsync(int organizationId);
    }
