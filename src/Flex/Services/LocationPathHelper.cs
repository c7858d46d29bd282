/*
 * Builds breadcrumb text for a location by walking parent links in the database from that location
 * up to the root. The names are then joined root-first with " > ", optionally dropping every entry
 * up to and including a chosen ancestor. A separate method gathers descendant ids breadth-first
 * from a location list already in memory, without querying the database.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public class LocationPathHelper : ILocationPathHelper
{
    private readonly ApplicationDbContext _context;

    public LocationPathHelper(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<string> GetFullPathAsync(Location location, Location? excludeRoot = null)
    {
        if (location == null)
            return string.Empty;

        var path = await GetLocationPathFromDatabaseAsync(location.Id);
        return FormatLocationPath(path, excludeRoot?.Id);
    }

    public async Task<string> GetFullPathAsync(int locationId, int? excludeRootId = null)
    {
        var path = await GetLocationPathFromDatabaseAsync(locationId);
        return FormatLocationPath(path, excludeRootId);
    }

    public async Task<List<Location>> GetLocationPathAsync(int locationId)
    {
        return await GetLocationPathFromDatabaseAsync(locationId);
    }

    public List<int> GetAllDescendantLocationIds(int locationId, IEnumerable<Location> locations, bool onlyActive = false)
    {
        // Child ids are grouped by parent id. With onlyActive set, inactive children are left out,
        // so their whole subtrees are never reached either.
        var children = locations
            .Where(l => l.ParentLocationId.HasValue && (!onlyActive || l.Status == LocationStatus.Active))
            .ToLookup(l => l.ParentLocationId!.Value, l => l.Id);
        var result = new List<int>();
        // The start id is marked as seen so a link back to it is skipped, and a child listed twice
        // is added once; the start id itself never appears in the result.
        var seen = new HashSet<int> { locationId };
        var queue = new Queue<int>(new[] { locationId });
        while (queue.Count > 0)
        {
            foreach (var childId in children[queue.Dequeue()])
            {
                if (seen.Add(childId))
                {
                    result.Add(childId);
                    queue.Enqueue(childId);
                }
            }
        }
        return result;
    }

    private async Task<List<Location>> GetLocationPathFromDatabaseAsync(int locationId)
    {
        var locations = new Stack<Location>();
        var currentId = locationId;

        // An id of 0 stands for no parent. The walk also stops at a missing row, so a dangling
        // parent link gives a path that begins below the missing ancestor.
        while (currentId != 0)
        {
            var location = await _context.Locations
                .AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == currentId);

            if (location == null)
                break;

            locations.Push(location);
            currentId = location.ParentLocationId ?? 0;
        }

        // Convert Stack (LIFO) to List (already in root-to-leaf order)
        var result = new List<Location>(locations.Count);
        // For a leaf C under B under root A, the pushes were C, B, A, and enumeration yields A, B,
        // C.
        foreach (var location in locations)
        {
            result.Add(location);
        }
        
        return result;
    }

    private string FormatLocationPath(List<Location>? locations, int? excludeRootId)
    {
        if (locations == null || !locations.Any())
            return string.Empty;

        var pathParts = new List<Location>(locations);

        // If we need to exclude the root
        if (excludeRootId.HasValue)
        {
            // With the path A > B > C, excluding B gives "C" and excluding C gives an empty
            // string; an id not on the path leaves the whole path.
            var rootIndex = pathParts.FindIndex(l => l.Id == excludeRootId.Value);
            if (rootIndex >= 0)
            {
                pathParts = pathParts.Skip(rootIndex + 1).ToList();
            }
        }

        if (!pathParts.Any())
            return string.Empty;

        return string.Join(" > ", pathParts.Select(l => l.Name));
    }
}
