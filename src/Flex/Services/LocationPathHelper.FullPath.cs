/*
 * Builds a readable location path such as "Site > Building > Room" by walking parent links in the
 * database from a location up to its top ancestor, then joining names root first. Both
 * GetFullPathAsync overloads and GetLocationPathAsync share this walk, and formatting can drop an
 * ancestor and everything above it.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class LocationPathHelper : ILocationPathHelper
{
    private readonly ApplicationDbContext _context;

    public LocationPathHelper(ApplicationDbContext context)
    {
        _context = context;
    }
    public async Task<string> GetFullPathAsync(Location location , Location? excludeRoot = null)
    {
        if (location == null) return string.Empty;
        var locations = await GetLocationPathFromDatabaseAsync(location.Id);
        return FormatLocationPath(locations, excludeRoot?.Id);
    }

    public async Task<string> GetFullPathAsync(int locationId, int? excludeRootId = null)
    {
        var locations = await GetLocationPathFromDatabaseAsync(locationId);
        return FormatLocationPath(locations, excludeRootId);
    }

    public async Task<List<Location>> GetLocationPathAsync(int locationId)
    {
        return await GetLocationPathFromDatabaseAsync(locationId);
    }

    private async Task<List<Location>> GetLocationPathFromDatabaseAsync(int locationId)
    {
        var locations = new Stack<Location>();
        var currentId = locationId;

        // A null ParentLocationId maps to 0, which ends the walk; a missing row also stops it,
        // leaving a partial chain.
        while (currentId != 0)
        {
            var location = await _context.Locations
                .AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == currentId);

            if (location == null) break;

            // A Stack enumerates the last push first, so Room(3) → Building(2) → Site(1) comes out
            // as [Site, Building, Room].
            locations.Push(location);
            currentId = location.ParentLocationId ?? 0;
        }

        var result = new List<Location>(locations.Count);
        foreach (var loc in locations)
        {
            result.Add(loc);
        }
        return result;
    }

    private string FormatLocationPath(List<Location> locations, int? excludeRootId)
    {
        if (locations == null || !locations.Any()) return string.Empty;

        List<Location> pathToFormat = new List<Location>(locations);

        if (excludeRootId.HasValue)
        {
            // With excludeRootId=1 on [Site, Building, Room], the result is "Building > Room"; an
            // id not in the path leaves the path whole.
            int rootIndex = pathToFormat.FindIndex(l => l.Id == excludeRootId.Value);
            if (rootIndex >= 0)
            {
                pathToFormat = pathToFormat.Skip(rootIndex + 1).ToList();
            }
        }

        if (!pathToFormat.Any()) return string.Empty;

        return string.Join(" > ", pathToFormat.Select(l => l.Name));
    }
}
