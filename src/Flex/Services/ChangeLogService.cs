/*
 * Writes item change records and reads recent ones for an organization. LogItemChangeAsync is the
 * single writer, and LogItemCreatedAsync and LogItemParentChangeAsync only fill in its arguments
 * for their kind of change. Writes go through the shared context, so each save also flushes
 * whatever else the caller has left pending on it.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public class ChangeLogService : IChangeLogService
    {
        private readonly ApplicationDbContext _context;

        public ChangeLogService(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Adds one change record and saves it, retrying on a concurrency conflict for up to three
        /// attempts in total. Between attempts it waits 100 ms, then 200 ms, and reloads the item
        /// so that later attempts see its current database values. A third conflict is rethrown to
        /// the caller. ChangedAt is taken at each attempt, so the stored time is that of the
        /// attempt that succeeded.
        /// </summary>
        public async Task LogItemChangeAsync(
            Item item,
            ChangeType changeType,
            string userId,
            string oldValues = null,
            string newValues = null,
            int? oldLocationId = null,
            int? newLocationId = null,
            int? oldParentId = null,
            int? newParentId = null)
        {
            int retryCount = 0;
            ItemChangeLog changeLog = null;
            while (retryCount < 3)
            {
                try
                {
                    // A new record is built each attempt; the earlier one is detached after a
                    // conflict, so a later save does not include it.
                    changeLog = new ItemChangeLog
                    {
                        ItemId = item.Id,
                        ChangeType = changeType,
                        UserId = userId,
                        ChangedAt = DateTime.UtcNow,
                        OldValues = oldValues,
                        NewValues = newValues,
                        OldLocationId = oldLocationId,
                        NewLocationId = newLocationId,
                        OldParentId = oldParentId,
                        NewParentId = newParentId
                    };

                    _context.ItemChangeLogs.Add(changeLog);
                    await _context.SaveChangesAsync();
                    break; // Success, exit the loop
                }
                catch (DbUpdateConcurrencyException)
                {
                    if (changeLog != null)
                    {
                        _context.Entry(changeLog).State = EntityState.Detached;
                    }
                    retryCount++;
                    if (retryCount >= 3)
                    {
                        throw; // Re-throw if we've exceeded retry attempts
                    }
                    // Wait before retrying
                    await Task.Delay(100 * retryCount);
                    
                    // Reload the entity to get the latest version
                    await _context.Entry(item).ReloadAsync();
                }
            }
        }

        /// <summary>
        /// Returns the organization's changes across all its items, newest first, with the item and
        /// user loaded for display; count caps the list, and a count of zero returns nothing.
        /// </summary>
        public async Task<List<ItemChangeLog>> GetRecentChangesAsync(int organizationId, int count = 5)
        {
            return await _context.ItemChangeLogs
                .Include(l => l.Item)
                .Include(l => l.User)
                .Where(l => l.Item.OrganizationId == organizationId)
                .OrderByDescending(l => l.ChangedAt)
                .Take(count)
                .ToListAsync();
        }

        public async Task LogItemCreatedAsync(Item item, string userId)
        {
            // Records only the new values; a null Description is written as None, for example
            // "Name: Drill, Description: None".
            await LogItemChangeAsync(
                item: item,
                changeType: ChangeType.Created,
                userId: userId,
                oldValues: null,
                newValues: $"Name: {item.Name}, Description: {item.Description ?? "None"}"
            );
        }

        public async Task LogItemParentChangeAsync(
            Item item,
            int? oldParentId,
            int? newParentId,
            string userId)
        {
            // Records only the parent ids; the value and location fields stay null, and either
            // parent id may itself be null.
            await LogItemChangeAsync(
                item: item,
                changeType: ChangeType.ParentChanged,
                userId: userId,
                oldValues: null,
                newValues: null,
                oldLocationId: null,
                newLocationId: null,
                oldParentId: oldParentId,
                newParentId: newParentId
            );
        }
    }
}
