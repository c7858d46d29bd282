using System.Threading.Tasks;
using System.Collections.Generic;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Interface for service that logs changes to items
    /// </summary>
    public interface IChangeLogService
    {
        /// <summary>
        /// Logs an item change
        /// </summary>
        /// <param name="item">The item that changed</param>
        /// <param name="changeType">The type of change</param>
        /// <param name="userId">User making the change</param>
        /// <param name="oldValues">Old values as JSON</param>
        /// <param name="newValues">New values as JSON</param>
        /// <param name="oldLocationId">Old location ID</param>
        /// <param name="newLocationId">New location ID</param>
        /// <param name="oldParentId">Old parent ID</param>
        /// <param name="newParentId">New parent ID</param>
        Task LogItemChangeAsync(
            Item item,
            ChangeType changeType,
            string userId,
            string oldValues = null,
            string newValues = null,
            int? oldLocationId = null,
            int? newLocationId = null,
            int? oldParentId = null,
            int? newParentId = null);

        /// <summary>
        /// Gets recent changes to items
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <param name="count">Maximum number of changes to return</param>
        /// <returns>List of recent changes</returns>
        Task<List<ItemChangeLog>> GetRecentChangesAsync(int organizationId, int count = 5);

        /// <summary>
        /// Records creation of an item by the given user; the shorthand for logging a Created
        /// change.
        /// </summary>
        Task LogItemCreatedAsync(Item item, string userId);
        
        /// <summary>
        /// Logs a change to an item's parent without changing the item's location
        /// </summary>
        /// <param name="item">The item whose parent changed</param>
        /// <param name="oldParentId">The previous parent ID</param>
        /// <param name="newParentId">The new parent ID</param>
        /// <param name="userId">User making the change</param>
        /// <returns>Task representing the async operation</returns>
        Task LogItemParentChangeAsync(Item item, int? oldParentId, int? newParentId, string userId);
    }
}
