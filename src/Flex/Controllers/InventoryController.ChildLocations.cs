using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Location = Flex.Models.Location;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInventory")]
public partial class InventoryController : Controller
{
    /// <summary>
    /// Gets all child location IDs in the hierarchy (recursive)
    /// </summary>
    private async Task<List<int>> GetChildLocationIdsAsync(int orgId, List<int> locationIds)
    {
        // Get all locations for this organization (only Id and ParentLocationId needed)
        var locations = await _context.Locations
            .Where(l => l.OrganizationId == orgId)
            .Select(l => new { l.Id, l.ParentLocationId })
            .ToListAsync();

        // Build parent-to-children mapping for faster lookup, filtering out null ParentLocationId
        var parentToChildren = locations
            .Where(l => l.ParentLocationId.HasValue)
            .GroupBy(l => l.ParentLocationId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

        // Process locations breadth-first
        var allLocationIds = new HashSet<int>(locationIds);
        // Starting ids are seeded into the result set, so they are always returned. An empty input
        // returns an empty list, and duplicate inputs collapse to one entry.
        var queue = new Queue<int>(locationIds);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            
            // Find all children of this location using the dictionary
            if (parentToChildren.TryGetValue(currentId, out var childIds))
            {
                foreach (var childId in childIds)
                {
                    // Add returns false for an id already collected, so a loop in the location
                    // data is expanded only once instead of cycling forever.
                    if (allLocationIds.Add(childId))
                    {
                        queue.Enqueue(childId);
                    }
                }
            }
        }

        // The order follows HashSet enumeration, not the breadth-first visit order.
        return allLocationIds.ToList();
    }
}
