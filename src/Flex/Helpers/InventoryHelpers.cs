/*
 * Provides static helpers over the inventory database: two breadth-first walks of parent-child
 * trees that run one query per visited node, and a formatter that flattens an exception chain into
 * text. The location walk includes the starting id and follows every location, while the item walk
 * leaves out the start and skips deleted items.
 */
using System.Text;
using Flex.Data;
using Microsoft.EntityFrameworkCore;

namespace Flex.Helpers;

public static class InventoryHelpers
{
    public static async Task<List<int>> GetAllDescendantLocationIds(ApplicationDbContext context, int locationId)
    {
        // The start id is in the result even when no location has that id, so the list is never
        // empty.
        var result = new List<int> { locationId };
        var visited = new HashSet<int>();
        var toProcess = new Queue<int>();
        toProcess.Enqueue(locationId);

        while (toProcess.Count > 0)
        {
            int currentId = toProcess.Dequeue();
            if (!visited.Contains(currentId))
            {
                visited.Add(currentId);

                var children = await context.Locations
                    .Where(l => l.ParentLocationId == currentId)
                    .Select(l => l.Id)
                    .ToListAsync();

                foreach (int childId in children)
                {
                    // A child already visited, such as the start in a cycle of parent links, is
                    // neither added nor queued again, which lets the loop end.
                    if (!visited.Contains(childId))
                    {
                        result.Add(childId);
                        toProcess.Enqueue(childId);
                    }
                }
            }
        }

        return result;
    }

    public static async Task<int> CountAllDescendants(ApplicationDbContext context, int itemId)
    {
        var descendantIds = new HashSet<int>();
        var idsToProcess = new Queue<int>();
        idsToProcess.Enqueue(itemId);

        while (idsToProcess.Count > 0)
        {
            int currentId = idsToProcess.Dequeue();
            // The start is not counted. For example, an item with two children, one of which has a
            // single child, yields 3.
            if (currentId != itemId)
            {
                descendantIds.Add(currentId);
            }

            // Deleted items are filtered out here, so the children of a deleted item are never
            // reached even if they are not deleted themselves.
            var childIds = await context.Items
                .Where(i => i.ParentItemId == currentId && !i.IsDeleted)
                .Select(i => i.Id)
                .ToListAsync();

            foreach (int id in childIds)
            {
                if (!descendantIds.Contains(id))
                {
                    idsToProcess.Enqueue(id);
                }
            }
        }

        return descendantIds.Count;
    }

    public static string GetFullExceptionMessage(Exception ex)
    {
        var sb = new StringBuilder();
        sb.AppendLine(ex.Message);

        var currentEx = ex.InnerException;
        int depth = 0;
        // After the outer message, at most five inner messages are written, one per line. For each
        // DbUpdateException, every tracked entry's type and state are added.
        while (currentEx != null && depth < 5) // Limit to avoid infinite loops
        {
            sb.AppendLine($"Inner exception: {currentEx.Message}");
            if (currentEx is DbUpdateException dbEx && dbEx.Entries != null)
            {
                foreach (var entry in dbEx.Entries)
                {
                    sb.AppendLine($"Entity: {entry.Entity.GetType().Name}, State: {entry.State}");
                }
            }
            currentEx = currentEx.InnerException;
            depth++;
        }

        return sb.ToString();
    }
}
