/*
 * Declares item change logging with optional before and after values, locations and parents,
 * shortcuts for creation and parent moves, and a query for an organization's recent changes, five
 * by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services
{
    public interface IChangeLogService
    {
        Task LogItemChangeAsync(Item item, ChangeType changeType, string userId, 
            string? oldValues = null, string? newValues = null, 
            int? oldLocationId = null, int? newLocationId = null,
            int? oldParentId = null, int? newParentId = null);
        
        Task<List<ItemChangeLog>> GetRecentChangesAsync(int organizationId, int count = 5);
        
        Task LogItemCreatedAsync(Item item, string userId);
        
        Task LogItemParentChangeAsync(Item item, int? oldParentId, int? newParentId, string userId);
    }
}
